using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Cyvivio;

/// <summary>Tracks the Windows session lock for the service edition; the Light edition never starts it.</summary>
internal static class ServiceBridge
{
    /// <summary>Gets whether the Windows session is locked, or null before any switch was seen.</summary>
    public static bool? IsLocked { get; private set; }

    /// <summary>Follows session lock and unlock events until the token is cancelled.</summary>
    public static async Task RunAsync(CancellationToken token)
    {
        SessionSwitchEventHandler handler = (_, e) =>
        {
            if (e.Reason is SessionSwitchReason.SessionLock or SessionSwitchReason.SessionUnlock)
                IsLocked = e.Reason == SessionSwitchReason.SessionLock;
        };
        SystemEvents.SessionSwitch += handler;
        try
        {
            await Task.Delay(Timeout.Infinite, token);
        }
        finally
        {
            SystemEvents.SessionSwitch -= handler;
        }
    }
}
