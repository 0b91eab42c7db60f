using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Cyvivio.Tests;

public class AgentTests
{
    [Fact]
    public async Task ApprovedPcKeepsItsKeyAndHeartbeatsItsPassword()
    {
        using var relay = await Launched.RelayAsync();
        var dataHome = Launched.NewDataHome($"{{ \"RelayUrl\": \"{relay.Client.BaseAddress}\" }}");
        var config = Path.Combine(dataHome, "Cyvivio", "config.json");
        using (var program = Launched.Cyvivio(dataHome))
        {
            await relay.Client.PostAsync($"/api/enroll/{await RequestIdAsync(program)}/approve", null);
            await program.WaitForAsync("Relay collegato");
        }
        Assert.Matches($"\"RelayUrl\": \"{relay.Client.BaseAddress}\"(.|\\n)*\"DeviceKey\": \"[0-9A-F]{{64}}\"", File.ReadAllText(config));

        using var restarted = Launched.Cyvivio(dataHome);
        Assert.DoesNotContain("REGISTRAZIONE", await restarted.WaitForAsync("Relay collegato"));
        var password = File.ReadAllText(Path.Combine(dataHome, "Cyvivio", "access.password"));
        Assert.Contains($"\"password\":\"{password}\"", await relay.Client.GetStringAsync("/api/devices"));
    }

    [Fact]
    public async Task RejectedRegistrationEndsInItsMessage()
    {
        using var relay = await Launched.RelayAsync();
        using var program = Launched.Cyvivio(Launched.NewFolder(), "--relay " + relay.Client.BaseAddress);
        await relay.Client.PostAsync($"/api/enroll/{await RequestIdAsync(program)}/reject", null);
        await program.WaitForAsync("Registrazione rifiutata da Spia.");
    }

    [Fact]
    public async Task MalformedCertificatePinStopsTheAgent()
    {
        var config = Path.Combine(Launched.NewFolder(), "config.json");
        File.WriteAllText(config, "{ \"RelayUrl\": \"https://127.0.0.1:9\", \"RelayCertificateSha256\": \"AB:CD\" }");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Agent.RunAsync(["--config", config], new AccessCredentials("ABCDEF"), new CyvivioStatus(), CancellationToken.None));
        Assert.Equal("CYVIVIO_RELAY_CERT_SHA256 deve contenere 64 caratteri esadecimali.", error.Message);
    }

    private static async Task<string> RequestIdAsync(Launched program) =>
        Regex.Match(await program.WaitForAsync("ID richiesta: "), @"ID richiesta: (\w+)").Groups[1].Value;
}
