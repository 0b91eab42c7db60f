using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Cyvivio;

/// <summary>Reads and writes Windows Forms clipboard text from a temporary STA session bridge.</summary>
internal static class ClipboardBridge
{
    public const int MaxTextLength = 1000000;

    public static Task<string> ReadTextAsync() => RunStaAsync(() =>
    {
        var text = Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty;
        if (text.Length > MaxTextLength)
            throw new InvalidOperationException($"Gli appunti superano il limite di {MaxTextLength:N0} caratteri.");
        return text;
    });

    public static Task WriteTextAsync(string text) => RunStaAsync(() =>
    {
        if (text.Length > MaxTextLength)
            throw new InvalidOperationException($"Gli appunti superano il limite di {MaxTextLength:N0} caratteri.");
        if (text.Length == 0)
            Clipboard.Clear();
        else
            Clipboard.SetText(text);
        return true;
    });

    private static Task<T> RunStaAsync<T>(Func<T> action)
    {
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            Exception? lastAccessFailure = null;
            for (var attempt = 1; attempt <= 10; attempt++)
            {
                try
                {
                    completion.SetResult(action());
                    return;
                }
                catch (System.Runtime.InteropServices.ExternalException exception)
                {
                    // A client application can momentarily keep the Windows clipboard. Retain
                    // bounded retries instead of surfacing a transient OpenClipboard failure.
                    lastAccessFailure = exception;
                    if (attempt < 10)
                        Thread.Sleep(50);
                }
                catch (Exception exception)
                {
                    completion.SetException(exception);
                    return;
                }
            }
            completion.SetException(lastAccessFailure ?? new InvalidOperationException("Appunti Windows non disponibili."));
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        return completion.Task;
    }
}
