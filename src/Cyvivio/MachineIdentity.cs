using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;

namespace Cyvivio;

/// <summary>Collects the signed-in account and local IPv4 addresses reported to Relay.</summary>
internal static class MachineIdentity
{
    /// <summary>Gets the Windows account running this process.</summary>
    public static string LoggedOnUser
    {
        get
        {
            try
            {
                return WindowsIdentity.GetCurrent().Name;
            }
            catch
            {
                return System.Environment.UserDomainName + "\\" + System.Environment.UserName;
            }
        }
    }

    /// <summary>Lists the IPv4 addresses of active, non-loopback, non-tunnel interfaces.</summary>
    public static string[] LocalIpAddresses()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(network => network.OperationalStatus == OperationalStatus.Up
                    && network.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && network.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .SelectMany(network => network.GetIPProperties().UnicastAddresses)
                .Select(address => address.Address)
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork
                    && !address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                .Select(address => address.ToString())
                .Distinct(StringComparer.Ordinal)
                .OrderBy(address => address, StringComparer.Ordinal)
                .ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }
}
