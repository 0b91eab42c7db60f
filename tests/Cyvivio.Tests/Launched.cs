using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cyvivio.Tests;

/// <summary>A program of this repository run as a process, with its console output collected.</summary>
internal sealed class Launched : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    private Launched(string file, string arguments, string? dataHome = null)
    {
        var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        if (dataHome is not null)
            start.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        _process = new Process { StartInfo = start };
        _process.OutputDataReceived += (_, line) => { lock (_output) _output.AppendLine(line.Data); };
        _process.ErrorDataReceived += (_, line) => { lock (_output) _output.AppendLine(line.Data); };
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Url { get; private set; } = "";

    public HttpClient Client { get; } = new();

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    /// <summary>Keeps the tests' own password files out of the user's data folder.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Starts the Relay stand-in on a free loopback port and waits until it answers.</summary>
    public static async Task<Launched> RelayAsync(string options = "")
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs")))
            root = Path.GetDirectoryName(root)!;
        var dll = Directory.GetFiles(Path.Combine(root, "stubs", "Relay", "bin"), "Relay.dll", SearchOption.AllDirectories).First();
        var relay = new Launched("dotnet", $"\"{dll}\" --urls {url} {options}") { Url = url };
        relay.Client.BaseAddress = new Uri(url);
        await relay.WaitForAsync("Application started");
        return relay;
    }

    /// <summary>Starts Cyvivio.exe as a user would, with its data folder in dataHome.</summary>
    public static Launched Cyvivio(string dataHome, string arguments = "") =>
        new("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "Cyvivio.exe")}\" {arguments}", dataHome);

    public async Task<string> WaitForAsync(string text)
    {
        for (var wait = 0; wait < 600 && !Output.Contains(text); wait++)
            await Task.Delay(100);
        Assert.Contains(text, Output);
        return Output;
    }

    public void Dispose()
    {
        if (!_process.HasExited)
            _process.Kill();
        _process.WaitForExit();
        Client.Dispose();
    }
}
