using System.Threading;
using System.Threading.Tasks;

namespace Cyvivio;

/// <summary>Serves on-demand screen sessions requested through Relay.</summary>
internal static class ScreenSession
{
    public static Task RunAsync(CyvivioSettings settings, AccessCredentials credentials, CyvivioStatus status, string? certificatePin, CancellationToken token) =>
        Task.Delay(Timeout.Infinite, token);
}
