using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cyvivio.Protocol;
using Xunit;

namespace Cyvivio.Tests;

public sealed class SessionTests : IDisposable
{
    private Launched? _relay;
    private Launched? _program;

    [Fact]
    public async Task WrongPasswordIsRejectedAndNothingIsCaptured()
    {
        var session = await OpenAsync(allowRemoteControl: false, "SBAGLI");
        Assert.True(await Launched.UntilAsync(async () => (await _relay!.Client.GetStringAsync(session)).Contains("\"rejected\"")));
        Assert.False((await _relay!.Client.GetAsync(session + "/frame")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task ViewOnlySessionSendsJpegFramesIgnoresInputAndEndsOnClose()
    {
        var session = await OpenAsync(allowRemoteControl: false);
        Cursor.Position = new Point(5, 5);
        await SendMoveAndClipboardAsync(session);
        Assert.True(await Launched.UntilAsync(async () => (await _relay!.Client.GetAsync(session + "/frame")).IsSuccessStatusCode));
        Assert.Equal([0xFF, 0xD8], (await _relay!.Client.GetByteArrayAsync(session + "/frame")).Take(2));
        await Task.Delay(1000);
        Assert.Equal(new Point(5, 5), Cursor.Position);
        Assert.NotEqual("dal viewer", await ClipboardBridge.ReadTextAsync());

        await _relay!.Client.DeleteAsync(session);
        await _program!.WaitForAsync("Sessione remota terminata.");
    }

    [Fact]
    public async Task RemoteControlMovesThePointerAndSharesTheClipboardBothWays()
    {
        var session = await OpenAsync(allowRemoteControl: true);
        await SendMoveAndClipboardAsync(session);
        Assert.True(await Launched.UntilAsync(async () => Cursor.Position == new Point(100, 120) && await ClipboardBridge.ReadTextAsync() == "dal viewer"));

        Process.Start("sh", "-c \"printf 'dal PC' | xsel --clipboard --input\"");
        Assert.True(await Launched.UntilAsync(async () => (await _relay!.Client.GetStringAsync(session)).Contains("\"clipboard\":\"dal PC\"")));
    }

    [Fact]
    public async Task ClipboardTextOverTheLimitIsRefused()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => ClipboardBridge.WriteTextAsync(new string('x', ClipboardBridge.MaxTextLength + 1)));
        Assert.StartsWith("Gli appunti superano il limite di ", error.Message);
    }

    /// <summary>Starts a test-mode Relay and the program, then opens a session as a viewer would.</summary>
    private async Task<string> OpenAsync(bool allowRemoteControl, string? password = null)
    {
        _relay = await Launched.RelayAsync("--TestMode=true");
        var dataHome = Launched.NewDataHome($$"""{ "RelayUrl": "{{_relay.Client.BaseAddress}}", "InsecureTestMode": true, "AllowRemoteControl": {{(allowRemoteControl ? "true" : "false")}} }""");
        _program = Launched.Cyvivio(dataHome);
        await _program.WaitForAsync("Relay collegato");
        password ??= File.ReadAllText(Path.Combine(dataHome, "Cyvivio", "access.password"));
        var opened = await _relay.Client.PostAsJsonAsync("/api/sessions", new { deviceId = AccessCredentials.CreateStableId(), password });
        return "/api/sessions/" + (await opened.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("sessionId").GetString();
    }

    private async Task SendMoveAndClipboardAsync(string session)
    {
        await _relay!.Client.PostAsJsonAsync(session + "/input", new SessionInput("move", 100, 120, null, null));
        await _relay.Client.PostAsJsonAsync(session + "/input", new SessionInput("clipboard", 0, 0, null, "dal viewer"));
    }

    public void Dispose()
    {
        _program?.Dispose();
        _relay?.Dispose();
    }
}
