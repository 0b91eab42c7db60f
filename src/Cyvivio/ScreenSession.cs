using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cyvivio.Protocol;

namespace Cyvivio;

/// <summary>Serves on-demand screen sessions requested through Relay, with remote control and clipboard when allowed.</summary>
internal static class ScreenSession
{
    public static async Task RunAsync(CyvivioSettings settings, AccessCredentials credentials, CyvivioStatus status, string? certificatePin, CancellationToken token)
    {
        using var handler = new HttpClientHandler();
        handler.ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
            settings.InsecureTestMode || settings.AllowUntrustedRelayCertificate || Agent.ValidateCertificate(certificate, errors, certificatePin);
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        var hasDeviceKey = !string.IsNullOrWhiteSpace(settings.DeviceKey);
        if (!settings.InsecureTestMode)
            client.DefaultRequestHeaders.Add(hasDeviceKey ? "X-Cyvivio-Device-Key" : "X-Cyvivio-Agent-Token", hasDeviceKey ? settings.DeviceKey : settings.AgentToken);

        while (true)
        {
            await Task.Delay(TimeSpan.FromSeconds(2), token);
            try
            {
                var response = await client.GetAsync($"{settings.RelayUrl}/api/devices/{credentials.DeviceId}/session", token);
                response.EnsureSuccessStatusCode();
                if (response.StatusCode == HttpStatusCode.NoContent || await response.Content.ReadFromJsonAsync<SessionRequest>(token) is not { } request)
                    continue;
                var session = $"{settings.RelayUrl}/api/sessions/{request.SessionId}";
                if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(request.Password), Encoding.UTF8.GetBytes(credentials.Password)))
                {
                    Console.WriteLine("Sessione remota rifiutata: password errata.");
                    (await client.PostAsync(session + "/reject", null, token)).EnsureSuccessStatusCode();
                    continue;
                }
                status.RemoteSessionActive = true;
                status.Set("Sessione remota attiva · " + (settings.AllowRemoteControl ? "controllo remoto" : "solo visualizzazione"));
                Console.WriteLine("Sessione remota avviata.");
                await ServeAsync(client, session, settings.AllowRemoteControl, token);
            }
            catch (Exception exception) when (!token.IsCancellationRequested)
            {
                Console.Error.WriteLine("Sessione remota: " + exception.Message);
            }
            finally
            {
                if (status.RemoteSessionActive)
                {
                    status.RemoteSessionActive = false;
                    status.Set("Online · In attesa di collegamento");
                    Console.WriteLine("Sessione remota terminata.");
                }
            }
        }
    }

    /// <summary>Posts frames and applies the viewer's inputs until Relay says the session is over.</summary>
    private static async Task ServeAsync(HttpClient client, string session, bool allowRemoteControl, CancellationToken token)
    {
        string? clipboard = null;
        while (true)
        {
            using var frame = new ByteArrayContent(CaptureScreen());
            frame.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            var response = await client.PostAsync(session + "/frame", frame, token);
            response.EnsureSuccessStatusCode();
            if (await response.Content.ReadFromJsonAsync<SessionCommands>(token) is not { Active: true } commands)
                return;
            if (allowRemoteControl)
            {
                foreach (var input in commands.Inputs)
                    clipboard = await TryAsync("comando " + input.Kind, () => ApplyAsync(input)) ?? clipboard;
                var text = await TryAsync("lettura appunti", ClipboardBridge.ReadTextAsync);
                if (text is not null && text != clipboard)
                    (await client.PostAsJsonAsync(session + "/clipboard", new ClipboardText(clipboard = text), token)).EnsureSuccessStatusCode();
            }
            await Task.Delay(200, token);
        }
    }

    /// <summary>Captures the primary screen as JPEG.</summary>
    private static byte[] CaptureScreen()
    {
        var bounds = Screen.PrimaryScreen.Bounds;
        using var bitmap = new Bitmap(bounds.Width, bounds.Height);
        using (var graphics = Graphics.FromImage(bitmap))
            graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Jpeg);
        return stream.ToArray();
    }

    /// <summary>Applies one viewer input; returns the text it put on the clipboard, if any.</summary>
    private static async Task<string?> ApplyAsync(SessionInput input)
    {
        switch (input.Kind)
        {
            case "move":
                Cursor.Position = new Point(input.X, input.Y);
                break;
            case "down" or "up":
                // MOUSEEVENTF_RIGHTDOWN or LEFTDOWN; each UP flag is the next bit.
                mouse_event((input.Button == "right" ? 0x08 : 0x02) << (input.Kind == "up" ? 1 : 0), 0, 0, 0, IntPtr.Zero);
                break;
            case "keys":
                SendKeys.SendWait(input.Text);
                break;
            case "clipboard":
                await ClipboardBridge.WriteTextAsync(input.Text ?? "");
                return input.Text ?? "";
        }
        return null;
    }

    /// <summary>Runs one remote-control step; a failure is logged and the session goes on.</summary>
    private static async Task<T?> TryAsync<T>(string step, Func<Task<T>> action)
    {
        try
        {
            return await action();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Console.Error.WriteLine($"Controllo remoto, {step}: {exception.Message}");
            return default;
        }
    }

    [DllImport("user32.dll")]
    private static extern void mouse_event(int flags, int dx, int dy, int data, IntPtr extraInfo);
}
