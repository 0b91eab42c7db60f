using System.Windows.Forms;

/// <summary>Initializes Windows Forms before the tray application starts.</summary>
internal static class ApplicationConfiguration
{
    /// <summary>Configures Windows Forms display defaults and HiDPI behavior.</summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
