namespace Cyvivio.Protocol;

/// <summary>Asks Relay to register this PC; an operator approves it from Spia.</summary>
internal sealed record EnrollmentRequest(string DeviceId, string MachineName, string OsVersion);

/// <summary>State of an enrollment request: pending, approved (with the device key), rejected or already_registered.</summary>
internal sealed record EnrollmentTicket(string RequestId, string Status, string? DeviceKey);

/// <summary>Periodic PC metadata with the current access password.</summary>
internal sealed record HeartbeatRequest(string DeviceId, string MachineName, string OsVersion, bool? IsLocked, string Password,
    bool PasswordIsFixed, string User, string[] IpAddresses, string Version, string Edition);

/// <summary>A viewer's request for a screen session, with the password it was given.</summary>
internal sealed record SessionRequest(string SessionId, string DeviceId, string Password);

/// <summary>Relay's answer to a frame: whether the session goes on, and the viewer's inputs since the last frame.</summary>
internal sealed record SessionCommands(bool Active, SessionInput[] Inputs);

/// <summary>A viewer input: move, down or up (Button left or right), keys (SendKeys syntax) or clipboard (Text).</summary>
internal sealed record SessionInput(string Kind, int X, int Y, string? Button, string? Text);

/// <summary>Clipboard text copied on the PC, for the viewer.</summary>
internal sealed record ClipboardText(string Text);
