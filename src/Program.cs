using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cyvivio;

/// <summary>Starts the Relay agent on a worker and the tray icon on the UI thread.</summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        AccessCredentials.RotateStoredPassword();
        var credentials = new AccessCredentials(AccessCredentials.CreateStableId());
        var status = new CyvivioStatus();
        using var stopping = new CancellationTokenSource();
        using var tray = CreateTray(credentials, status);
        _ = Task.Run(async () =>
        {
            try
            {
                await Agent.RunAsync(args, credentials, status, stopping.Token);
            }
            catch (Exception exception) when (!stopping.IsCancellationRequested)
            {
                Console.Error.WriteLine("Errore: " + exception.Message);
                status.Set("Errore: " + exception.Message);
            }
        });
        Application.Run();
        stopping.Cancel();
    }

    /// <summary>Builds the tray icon with its menu, refreshed on the UI thread when the status or password changes.</summary>
    private static NotifyIcon CreateTray(AccessCredentials credentials, CyvivioStatus status)
    {
        var menu = new ContextMenuStrip();
        var statusItem = new ToolStripMenuItem { Enabled = false };
        var passwordItem = new ToolStripMenuItem();
        menu.Items.AddRange(new ToolStripItem[]
        {
            statusItem,
            new ToolStripMenuItem("Device ID: " + credentials.DeviceId),
            passwordItem,
            new ToolStripSeparator(),
            new ToolStripMenuItem("Nuova password", null, (_, _) => credentials.Rotate()),
            new ToolStripMenuItem("Password fissa...", null, (_, _) => AskFixedPassword(credentials)),
            new ToolStripMenuItem("Esci", null, (_, _) => Application.Exit()),
        });
        var tray = new NotifyIcon { Icon = SystemIcons.Application, ContextMenuStrip = menu, Visible = true };
        void Refresh()
        {
            statusItem.Text = status.Text;
            passwordItem.Text = "Password: " + credentials.Password;
            var tooltip = "Cyvivio · " + status.Text;
            tray.Text = tooltip.Length > 63 ? tooltip.Substring(0, 63) : tooltip;
        }
        _ = menu.Handle;
        status.Changed += () => menu.BeginInvoke(new Action(Refresh));
        credentials.Changed += () => menu.BeginInvoke(new Action(Refresh));
        Refresh();
        return tray;
    }

    /// <summary>Asks for a six-letter fixed password; an empty value restores random passwords.</summary>
    private static void AskFixedPassword(AccessCredentials credentials)
    {
        using var form = new Form { Text = "Password fissa", ClientSize = new Size(280, 90), StartPosition = FormStartPosition.CenterScreen };
        var box = new TextBox { Location = new Point(10, 30), Width = 260, Text = credentials.IsFixed ? credentials.Password : "" };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(195, 58) };
        form.Controls.AddRange(new Control[] { new Label { Text = "6 lettere (vuoto: password casuale)", Location = new Point(10, 8), AutoSize = true }, box, ok });
        form.AcceptButton = ok;
        if (form.ShowDialog() != DialogResult.OK)
            return;
        try
        {
            credentials.SetFixedPassword(box.Text);
        }
        catch (ArgumentException exception)
        {
            MessageBox.Show(exception.Message, "Cyvivio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
