using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Cyvivio;

/// <summary>Stores and rotates the local six-character access password.</summary>
internal sealed class AccessCredentials
{
    private static readonly string PasswordPath = Path.Combine(ProductEdition.DataDirectory, "access.password");
    private static readonly string FixedPasswordPath = Path.Combine(ProductEdition.DataDirectory, "fixed.password");
    private readonly object _gate = new();
    private string _password;

    public AccessCredentials(string deviceId)
    {
        DeviceId = deviceId;
        _password = ReadFixedPassword() ?? ReadStoredPassword() ?? CreateAndStorePassword();
    }

    /// <summary>Gets the persisted Relay device identifier.</summary>
    public string DeviceId { get; }

    /// <summary>Gets the current access password, refreshed from the stored files.</summary>
    public string Password
    {
        get
        {
            lock (_gate)
            {
                var stored = ReadFixedPassword() ?? ReadStoredPassword();
                if (stored is not null)
                    _password = stored;
                return _password;
            }
        }
    }

    /// <summary>Raised after the password changes so Relay metadata can be refreshed.</summary>
    public event System.Action? Changed;

    /// <summary>True when the operator configured a password that must survive reboots.</summary>
    public bool IsFixed => ReadFixedPassword() is not null;

    /// <summary>Creates and persists a new password unless a fixed one is configured.</summary>
    public void Rotate()
    {
        if (IsFixed)
            return;
        lock (_gate)
            _password = CreateAndStorePassword();
        Changed?.Invoke();
    }

    /// <summary>Creates and persists a new password unless a fixed one is configured.</summary>
    public static void RotateStoredPassword()
    {
        if (ReadFixedPassword() is null)
            CreateAndStorePassword();
    }

    /// <summary>Persists a six-letter fixed password or restores random rotation with an empty value.</summary>
    public void SetFixedPassword(string password)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FixedPasswordPath)!);
        if (string.IsNullOrWhiteSpace(password))
        {
            if (File.Exists(FixedPasswordPath))
                File.Delete(FixedPasswordPath);
            lock (_gate)
                _password = CreateAndStorePassword();
        }
        else
        {
            var normalized = Normalize(password);
            if (normalized.Length != 6)
                throw new System.ArgumentException("La password deve contenere esattamente 6 lettere.");
            File.WriteAllText(FixedPasswordPath, normalized);
            lock (_gate)
                _password = normalized;
        }
        Changed?.Invoke();
    }

    /// <summary>Creates a stable six-letter ID from the Windows machine identity.</summary>
    public static string CreateStableId()
    {
        var machineGuid = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null)?.ToString()
            ?? System.Environment.MachineName;
        return new string(SHA256.HashData(Encoding.UTF8.GetBytes(machineGuid))
            .Take(6)
            .Select(value => (char)('A' + value % 26))
            .ToArray());
    }

    private static string CreatePassword() => new([.. Enumerable.Range(0, 6)
        .Select(_ => (char)('A' + RandomNumberGenerator.GetInt32(26)))]);

    private static string CreateAndStorePassword()
    {
        var value = CreatePassword();
        Directory.CreateDirectory(Path.GetDirectoryName(PasswordPath)!);
        File.WriteAllText(PasswordPath, value);
        return value;
    }

    private static string? ReadStoredPassword()
    {
        try
        {
            if (!File.Exists(PasswordPath))
                return null;

            var value = File.ReadAllText(PasswordPath).Trim().ToUpperInvariant();
            return value.Length == 6 && value.All(character => character is >= 'A' and <= 'Z') ? value : null;
        }
        catch
        {
            return null;
        }
    }

    private static string? ReadFixedPassword()
    {
        try
        {
            if (!File.Exists(FixedPasswordPath))
                return null;
            var value = Normalize(File.ReadAllText(FixedPasswordPath));
            return value.Length == 6 ? value : null;
        }
        catch
        {
            return null;
        }
    }

    private static string Normalize(string value) => new(value.Where(char.IsLetter).Select(char.ToUpperInvariant).ToArray());
}
