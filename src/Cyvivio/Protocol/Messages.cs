namespace Cyvivio.Protocol;

/// <summary>Asks Relay to register this PC; an operator approves it from Spia.</summary>
internal sealed record EnrollmentRequest(string DeviceId, string MachineName, string OsVersion);

/// <summary>State of an enrollment request: pending, approved (with the device key), rejected or already_registered.</summary>
internal sealed record EnrollmentTicket(string RequestId, string Status, string? DeviceKey);

/// <summary>Periodic PC metadata with the current access password.</summary>
internal sealed record HeartbeatRequest(string DeviceId, string MachineName, string OsVersion, bool? IsLocked, string Password,
    bool PasswordIsFixed, string User, string[] IpAddresses, string Version, string Edition);
