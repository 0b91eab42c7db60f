// Stand-in for the Cyvivio Relay server and for the operator actions of the Spia console: a small
// in-memory ASP.NET Core minimal API with the endpoints Cyvivio Light calls. Not the real Relay.
// Options: --TestMode=true (agents need no key), --AgentToken=TOKEN (accepted in X-Cyvivio-Agent-Token).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Cyvivio.Protocol;

var app = WebApplication.CreateBuilder(args).Build();
var testMode = app.Configuration.GetValue<bool>("TestMode");
var agentToken = app.Configuration["AgentToken"];
var enrollments = new ConcurrentDictionary<string, (string DeviceId, EnrollmentTicket Ticket)>();
var deviceKeys = new ConcurrentDictionary<string, string>();
var devices = new ConcurrentDictionary<string, HeartbeatRequest>();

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

app.Run();
