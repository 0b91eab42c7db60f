using System;
using System.IO;
using Cyvivio.Protocol;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvivio;

/// <summary>Maintains periodic Relay heartbeats and starts on-demand screen sessions.</summary>
internal static class Agent
{
    private static readonly TimeSpan NetworkRecoveryWindow = TimeSpan.FromHours(12);

    public static async Task RunAsync(string[] args, AccessCredentials credentials, CyvivioStatus status, CancellationToken stoppingToken)
    {
        var configuration = CyvivioSettings.Load(args);
        var relayUrl = configuration.RelayUrl;
        var certificatePin = NormalizePin(configuration.RelayCertificateSha256);
        var deviceId = credentials.DeviceId;
        var version = typeof(Agent).Assembly.GetName().Version?.ToString(3) ?? "sconosciuta";

        Console.WriteLine("Cyvivio Light versione " + version);
        Console.WriteLine("Cyvivio avviato: " + System.Environment.MachineName);
        Console.WriteLine("Config: " + (configuration.ConfigPath.StartsWith('<') ? configuration.ConfigPath : $"{configuration.ConfigPath} ({(File.Exists(configuration.ConfigPath) ? "trovato" : "non trovato")})"));
        Console.WriteLine("Argomenti: " + (args.Length == 0 ? "nessuno" : string.Join(" | ", args)));
        Console.WriteLine("Relay: " + configuration.RelayUrl);
        Console.WriteLine("Origine RelayUrl: " + configuration.RelayUrlSource);
        Console.WriteLine("Device ID: " + deviceId);
        Console.WriteLine("Controllo remoto: " + (configuration.AllowRemoteControl ? "abilitato" : "disabilitato"));
        Console.WriteLine("Modalita test: " + (configuration.InsecureTestMode ? "attiva" : "disattiva"));
        Console.WriteLine("Autenticazione: " + (configuration.DeviceKey is not null ? "chiave dispositivo presente" : configuration.AgentToken is not null ? "token agente presente" : "nessuna"));
        Console.WriteLine("PIN certificato: " + (string.IsNullOrWhiteSpace(configuration.RelayCertificateSha256) ? "assente" : "presente"));

        var serviceBridgeTask = Task.CompletedTask;
        if (ProductEdition.SupportsServiceBridge)
        {
            SaveDeviceIdForService(deviceId);
            serviceBridgeTask = ServiceBridge.RunAsync(stoppingToken);
        } else {
            Console.WriteLine("Modalità Light: nessun servizio Windows richiesto.");
            Console.WriteLine("Desktop protetto e Ctrl+Alt+Canc richiedono Cyvivio Service.");
        }

        using var handler = new HttpClientHandler();
        handler.ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
            configuration.InsecureTestMode || configuration.AllowUntrustedRelayCertificate || ValidateCertificate(certificate, errors, certificatePin);
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        if (!configuration.InsecureTestMode && string.IsNullOrWhiteSpace(configuration.DeviceKey) && string.IsNullOrWhiteSpace(configuration.AgentToken))
            configuration = await EnrollWithRetryAsync(client, configuration, deviceId, stoppingToken);
        if (configuration.InsecureTestMode)
            Console.WriteLine("MODALITA TEST: registrazione automatica senza chiavi.");
        else if (!string.IsNullOrWhiteSpace(configuration.DeviceKey))
            client.DefaultRequestHeaders.Add("X-Cyvivio-Device-Key", configuration.DeviceKey);
        else
            client.DefaultRequestHeaders.Add("X-Cyvivio-Agent-Token", configuration.AgentToken!);

        var sessionTask = ScreenSession.RunAsync(configuration, credentials, status, certificatePin, stoppingToken);
        if (new Uri(relayUrl).Scheme != Uri.UriSchemeHttps)
            Console.Error.WriteLine("ATTENZIONE: connessione HTTP non cifrata.");

        DateTimeOffset? networkLostAt = null;
        var consecutiveFailures = 0;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var response = await client.PostAsJsonAsync(relayUrl.TrimEnd('/') + "/api/devices/heartbeat",
                    new HeartbeatRequest(deviceId, System.Environment.MachineName, System.Environment.OSVersion.VersionString,
                        ProductEdition.SupportsServiceBridge ? ServiceBridge.IsLocked : null, credentials.Password, credentials.IsFixed,
                        MachineIdentity.LoggedOnUser, MachineIdentity.LocalIpAddresses(), version, "Cyvivio Light"), stoppingToken);
                response.EnsureSuccessStatusCode();
                if (!status.RemoteSessionActive)
                    status.Set("Online · In attesa di collegamento");
                Console.WriteLine($"{DateTimeOffset.Now:t} Relay collegato");
                networkLostAt = null;
                consecutiveFailures = 0;
            }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                networkLostAt ??= DateTimeOffset.UtcNow;
                consecutiveFailures++;
                var offlineDuration = DateTimeOffset.UtcNow - networkLostAt.Value;
                Console.Error.WriteLine($"{DateTimeOffset.Now:t} Relay non raggiungibile: {exception.Message}");
                status.Set(offlineDuration < NetworkRecoveryWindow
                    ? $"Riconnessione automatica · tentativo {consecutiveFailures}"
                    : "Disconnesso · rete assente da oltre 12 ore · continuo a riprovare");
            }

            var seconds = consecutiveFailures == 0 ? 5 : consecutiveFailures switch { <= 3 => 3, <= 6 => 5, <= 12 => 10, <= 24 => 15, _ => 30 };
            await Task.Delay(TimeSpan.FromSeconds(seconds), stoppingToken);
        }

        await sessionTask;
        await serviceBridgeTask;
    }

    /// <summary>Stores the generated device ID where the LocalSystem service can read it.</summary>
    private static void SaveDeviceIdForService(string deviceId)
    {
        try
        {
            var directory = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Cyvivio");
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "device.id"), deviceId);
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("Impossibile comunicare il Device ID al servizio: " + exception.Message);
        }
    }

    /// <summary>Repeats the enrollment handshake until it succeeds or is cancelled.</summary>
    private static async Task<CyvivioSettings> EnrollWithRetryAsync(HttpClient client, CyvivioSettings settings, string deviceId, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                Console.WriteLine("Richiesta di registrazione al Relay...");
                return await EnrollAsync(client, settings, deviceId, token);
            }
            catch (Exception exception) when (!token.IsCancellationRequested)
            {
                Console.Error.WriteLine("Registrazione non riuscita: " + exception.Message);
                Console.WriteLine("Nuovo tentativo tra 5 secondi...");
                await Task.Delay(TimeSpan.FromSeconds(5), token);
            }
        }
        throw new OperationCanceledException(token);
    }

    /// <summary>Executes the human-approved enrollment workflow.</summary>
    private static async Task<CyvivioSettings> EnrollAsync(HttpClient client, CyvivioSettings settings, string deviceId, CancellationToken token)
    {
        var response = await client.PostAsJsonAsync(settings.RelayUrl + "/api/enroll/request",
            new EnrollmentRequest(deviceId, System.Environment.MachineName, System.Environment.OSVersion.VersionString), token);
        response.EnsureSuccessStatusCode();
        var ticket = await response.Content.ReadFromJsonAsync<EnrollmentTicket>(token)
                     ?? throw new InvalidOperationException("Risposta registrazione non valida.");
        if (ticket.Status == "already_registered")
            throw new InvalidOperationException("Dispositivo già registrato: revocarlo da Relay prima di reinstallare Cyvivio.");
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine("REGISTRAZIONE IN ATTESA: approvare il PC da Spia.");
        Console.WriteLine($"ID richiesta: {ticket.RequestId}");
        Console.ResetColor();

        var checks = 0;
        while (!token.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromSeconds(2), token);
            ticket = await client.GetFromJsonAsync<EnrollmentTicket>($"{settings.RelayUrl}/api/enroll/status/{ticket.RequestId}", token)
                     ?? throw new InvalidOperationException("Stato registrazione non valido.");
            checks++;
            if (ticket.Status == "pending" && checks % 8 == 0)
                Console.WriteLine("Ancora in attesa dell'approvazione in Spia...");
            if (ticket.Status == "rejected")
                throw new InvalidOperationException("Registrazione rifiutata da Spia.");
            if (ticket.Status == "approved" && !string.IsNullOrWhiteSpace(ticket.DeviceKey))
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("REGISTRAZIONE APPROVATA. Chiave salvata in config.json.");
                Console.ResetColor();
                return settings.SaveEnrollment(deviceId, ticket.DeviceKey);
            }
        }
        throw new OperationCanceledException(token);
    }

    /// <summary>Requires a matching certificate SHA-256 hash when the operator configures a pin.</summary>
    internal static bool ValidateCertificate(X509Certificate2? certificate, SslPolicyErrors errors, string? expectedPin)
    {
        if (string.IsNullOrEmpty(expectedPin))
            return errors == SslPolicyErrors.None;
        if (certificate is null)
            return false;
        var actual = Convert.ToHexString(SHA256.HashData(certificate.RawData));
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(actual), Encoding.ASCII.GetBytes(expectedPin));
    }

    /// <summary>Normalizes operator-provided hexadecimal pins with optional colons/spaces.</summary>
    private static string? NormalizePin(string? pin)
    {
        if (string.IsNullOrWhiteSpace(pin))
            return null;
        var normalized = pin.Replace(":", "").Replace(" ", "").ToUpperInvariant();
        if (normalized.Length != 64 || normalized.Any(character => !Uri.IsHexDigit(character)))
            throw new InvalidOperationException("CYVIVIO_RELAY_CERT_SHA256 deve contenere 64 caratteri esadecimali.");
        return normalized;
    }
}
