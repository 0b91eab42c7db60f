// Stand-in for the Cyvivio Relay server and for the operator actions of the Spia console: a small
// in-memory ASP.NET Core minimal API with the endpoints Cyvivio Light calls. Not the real Relay.
// Options: --TestMode=true (agents need no key), --AgentToken=TOKEN.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Cyvivio.Protocol;

var app = WebApplication.CreateBuilder(args).Build();
var testMode = app.Configuration.GetValue<bool>("TestMode");
var agentToken = app.Configuration["AgentToken"];
var enrollments = new ConcurrentDictionary<string, (string DeviceId, EnrollmentTicket Ticket)>();
var deviceKeys = new ConcurrentDictionary<string, string>();
var devices = new ConcurrentDictionary<string, HeartbeatRequest>();
var sessions = new ConcurrentDictionary<string, Session>();

bool IsAgent(HttpRequest request, string deviceId) => testMode
    || (!string.IsNullOrEmpty(agentToken) && request.Headers["X-Cyvivio-Agent-Token"] == agentToken)
    || (deviceKeys.TryGetValue(deviceId, out var key) && request.Headers["X-Cyvivio-Device-Key"] == key);

app.MapPost("/api/enroll/request", (EnrollmentRequest request) =>
{
    if (deviceKeys.ContainsKey(request.DeviceId))
        return new EnrollmentTicket("", "already_registered", null);
    var ticket = new EnrollmentTicket(Guid.NewGuid().ToString("N"), "pending", null);
    enrollments[ticket.RequestId] = (request.DeviceId, ticket);
    return ticket;
});
app.MapGet("/api/enroll/status/{requestId}", (string requestId) =>
    enrollments.TryGetValue(requestId, out var enrollment) ? Results.Ok(enrollment.Ticket) : Results.NotFound());
app.MapPost("/api/enroll/{requestId}/{decision:regex(^(approve|reject)$)}", (string requestId, string decision) =>
{
    if (!enrollments.TryGetValue(requestId, out var enrollment) || enrollment.Ticket.Status != "pending")
        return Results.NotFound();
    string? key = null;
    if (decision == "approve")
        deviceKeys[enrollment.DeviceId] = key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    enrollments[requestId] = enrollment with { Ticket = enrollment.Ticket with { Status = key is null ? "rejected" : "approved", DeviceKey = key } };
    return Results.Ok();
});

app.MapPost("/api/devices/heartbeat", (HttpRequest http, HeartbeatRequest heartbeat) =>
{
    if (!IsAgent(http, heartbeat.DeviceId))
        return Results.Unauthorized();
    devices[heartbeat.DeviceId] = heartbeat;
    return Results.Ok();
});
app.MapGet("/api/devices", () => devices.Values);

IResult WithSession(string id, Func<Session, IResult> action) =>
    sessions.TryGetValue(id, out var session) ? action(session) : Results.NotFound();
IResult ForAgent(HttpRequest http, string id, Func<Session, IResult> action) =>
    WithSession(id, session => IsAgent(http, session.DeviceId) ? action(session) : Results.Unauthorized());
IResult Done(Action change)
{
    change();
    return Results.Ok();
}

// The viewer's side, as Spia opens a session with the PC's password.
app.MapPost("/api/sessions", (SessionOpening opening) =>
{
    var session = new Session(opening.DeviceId, opening.Password);
    sessions[session.Id] = session;
    return new { sessionId = session.Id };
});
app.MapGet("/api/sessions/{id}", (string id) => WithSession(id, session => Results.Ok(new { session.State, session.Clipboard })));
app.MapGet("/api/sessions/{id}/frame", (string id) =>
    WithSession(id, session => session.Frame is null ? Results.NotFound() : Results.File(session.Frame, "image/jpeg")));
app.MapPost("/api/sessions/{id}/input", (string id, SessionInput input) => WithSession(id, session => Done(() => session.Inputs.Enqueue(input))));
app.MapDelete("/api/sessions/{id}", (string id) => WithSession(id, session => Done(() => session.State = "closed")));

// The agent's side.
app.MapGet("/api/devices/{deviceId}/session", (HttpRequest http, string deviceId) =>
{
    if (!IsAgent(http, deviceId))
        return Results.Unauthorized();
    var session = sessions.Values.FirstOrDefault(session => session.DeviceId == deviceId && session.State == "pending");
    if (session is null)
        return Results.NoContent();
    session.State = "offered";
    return Results.Ok(new SessionRequest(session.Id, deviceId, session.Password));
});
app.MapPost("/api/sessions/{id}/reject", (HttpRequest http, string id) => ForAgent(http, id, session => Done(() => session.State = "rejected")));
app.MapPost("/api/sessions/{id}/clipboard", (HttpRequest http, string id, ClipboardText text) =>
    ForAgent(http, id, session => Done(() => session.Clipboard = text.Text)));
app.MapPost("/api/sessions/{id}/frame", async (HttpRequest http, string id) =>
{
    using var frame = new MemoryStream();
    await http.Body.CopyToAsync(frame);
    return ForAgent(http, id, session =>
    {
        if (session.State == "closed")
            return Results.Ok(new SessionCommands(false, []));
        (session.State, session.Frame) = ("active", frame.ToArray());
        return Results.Ok(new SessionCommands(true, [.. Interlocked.Exchange(ref session.Inputs, new())]));
    });
});

app.Run();

internal sealed record SessionOpening(string DeviceId, string Password);

/// <summary>A screen session: pending, offered to the agent, active, rejected or closed.</summary>
internal sealed class Session(string deviceId, string password)
{
    public readonly string Id = Guid.NewGuid().ToString("N"), DeviceId = deviceId, Password = password;
    public string State = "pending";
    public string? Clipboard;
    public byte[]? Frame;
    public ConcurrentQueue<SessionInput> Inputs = new();
}
