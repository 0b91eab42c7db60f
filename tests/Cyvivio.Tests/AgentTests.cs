using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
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
        var dataHome = Launched.NewFolder();
        var config = Path.Combine(Directory.CreateDirectory(Path.Combine(dataHome, "Cyvivio")).FullName, "config.json");
        File.WriteAllText(config, $"{{ \"RelayUrl\": \"{relay.Url}\" }}");
        using (var program = Launched.Cyvivio(dataHome))
        {
            await relay.Client.PostAsync($"/api/enroll/{await RequestIdAsync(program)}/approve", null);
            await program.WaitForAsync("Relay collegato");
        }
        Assert.Matches($"\"RelayUrl\": \"{relay.Url}\"(.|\\n)*\"DeviceKey\": \"[0-9A-F]{{64}}\"", File.ReadAllText(config));

        using var restarted = Launched.Cyvivio(dataHome);
        Assert.DoesNotContain("REGISTRAZIONE", await restarted.WaitForAsync("Relay collegato"));
        var password = File.ReadAllText(Path.Combine(dataHome, "Cyvivio", "access.password"));
        Assert.Contains($"\"password\":\"{password}\"", await relay.Client.GetStringAsync("/api/devices"));
    }

    [Fact]
    public async Task RejectedRegistrationEndsInItsMessage()
    {
        using var relay = await Launched.RelayAsync();
        using var program = Launched.Cyvivio(Launched.NewFolder(), "--relay " + relay.Url);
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

    [Fact]
    public void PinnedCertificateIsAcceptedDespiteChainErrorsAndAnotherIsNot()
    {
        var file = Path.Combine(Launched.NewFolder(), "relay.cer");
        Process.Start("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {file}.key -outform DER -out {file} -subj /CN=relay -days 1")!.WaitForExit();
        var certificate = new X509Certificate2(file);
        var pin = BitConverter.ToString(SHA256.Create().ComputeHash(certificate.GetRawCertData())).Replace("-", "");
        Assert.True(Agent.ValidateCertificate(certificate, SslPolicyErrors.RemoteCertificateChainErrors, pin));
        Assert.False(Agent.ValidateCertificate(certificate, SslPolicyErrors.None, new string('0', 64)));
        Assert.False(Agent.ValidateCertificate(certificate, SslPolicyErrors.RemoteCertificateChainErrors, null));
    }

    private static async Task<string> RequestIdAsync(Launched program) =>
        Regex.Match(await program.WaitForAsync("ID richiesta: "), @"ID richiesta: (\w+)").Groups[1].Value;
}
