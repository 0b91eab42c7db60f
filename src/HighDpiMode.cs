using System.Runtime.InteropServices;

namespace System.Windows.Forms;

/// <summary>The HiDPI mode of newer Windows Forms, absent from .NET Framework 4.8.</summary>
internal enum HighDpiMode
{
    SystemAware = 1,
}

/// <summary>Backports Application.SetHighDpiMode to .NET Framework 4.8.</summary>
internal static class HighDpiModeExtensions
{
    extension(Application)
    {
        /// <summary>Marks the process DPI aware on Windows; does nothing elsewhere.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) =>
            Environment.OSVersion.Platform == PlatformID.Win32NT && SetProcessDPIAware();
    }

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();
}
