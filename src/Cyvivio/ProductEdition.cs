using System;
using System.IO;

namespace Cyvivio;

/// <summary>Describes the Light edition: per-user data, no Windows service.</summary>
internal static class ProductEdition
{
    /// <summary>Gets the folder holding config.json and the password files.</summary>
    public static string DataDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cyvivio");

    /// <summary>False in the Light edition: the agent never starts ServiceBridge.</summary>
    public static bool SupportsServiceBridge => false;
}
