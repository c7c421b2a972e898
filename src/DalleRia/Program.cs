/*
 * Starts the shared recording server before any window exists, then runs a message loop tied to no
 * form, so the window can be hidden and reshown freely and only the tray menu's Quit ends the
 * program.
 */
using System.Windows.Forms;

namespace DalleRia;

/// <summary>
/// The start: the server, the window and the tray icon. Closing the window only hides it; Quit ends
/// the program.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        // A port that is taken leaves StartError set, which the window shows in red.
        RecordingServer.Shared.StartAsync().GetAwaiter().GetResult();

        var form = new MainForm();
        var menu = new ContextMenuStrip();
        using var tray = new NotifyIcon
        {
            Icon = TrayIcons.WindowIcon, Text = form.Text, ContextMenuStrip = menu, Visible = true
        };
        void ShowWindow()
        {
            form.Show();
            // A minimized window stays minimized after Show, so it is restored before Activate
            // brings it forward.
            if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
            form.Activate();
        }
        tray.DoubleClick += (_, _) => ShowWindow();
        menu.Items.Add("Open", null, (_, _) => ShowWindow());
        menu.Items.Add("Quit", null, async (_, _) =>
        {
            form.AllowClose = true;
            RecordingManager.Shared.StopAll();
            await RecordingServer.Shared.StopAsync();
            // Hidden before exiting so the icon does not linger in the notification area.
            tray.Visible = false;
            Application.Exit();
        });

        form.Show();
        Application.Run();
    }
}
