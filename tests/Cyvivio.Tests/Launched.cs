using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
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
        DataReceivedEventHandler collect = (_, line) => { lock (_output) _output.AppendLine(line.Data); };
        _process.OutputDataReceived += collect;
        _process.ErrorDataReceived += collect;
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public HttpClient Client { get; } = new();

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    /// <summary>Keeps the tests' own password files out of the user's data folder.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Makes a data folder whose Cyvivio/config.json holds the given JSON.</summary>
    public static string NewDataHome(string config)
    {
        var dataHome = NewFolder();
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(dataHome, "Cyvivio")).FullName, "config.json"), config);
        return dataHome;
    }

    /// <summary>Starts the Relay stand-in on a free loopback port and waits until it listens.</summary>
    public static async Task<Launched> RelayAsync(string options = "")
    {
        var bin = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/Relay/bin");
        var relay = new Launched("dotnet", $"\"{Directory.GetFiles(bin, "Relay.dll", SearchOption.AllDirectories).First()}\" --urls http://127.0.0.1:0 {options}");
        relay.Client.BaseAddress = new Uri(Regex.Match(await relay.WaitForAsync("Now listening on: "), @"Now listening on: (\S+)").Groups[1].Value);
        return relay;
    }

    /// <summary>Starts Cyvivio.exe as a user would, with its data folder in dataHome.</summary>
    public static Launched Cyvivio(string dataHome, string arguments = "") =>
        new("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "Cyvivio.exe")}\" {arguments}", dataHome);

    public async Task<string> WaitForAsync(string text)
    {
        await UntilAsync(() => Task.FromResult(Output.Contains(text)));
        Assert.Contains(text, Output);
        return Output;
    }

    /// <summary>Waits up to a minute for the condition.</summary>
    public static async Task<bool> UntilAsync(Func<Task<bool>> condition)
    {
        for (var wait = 0; wait < 600; wait++, await Task.Delay(100))
            if (await condition())
                return true;
        return false;
    }

    public void Dispose()
    {
        if (!_process.HasExited)
            _process.Kill();
        _process.WaitForExit();
        Client.Dispose();
    }
}
