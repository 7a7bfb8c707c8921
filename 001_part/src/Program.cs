/*
 * Puts an icon in the tray, shows a balloon with the two arguments as title and text, then runs a
 * message loop until a timer ends it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal class WeChatNotify
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Any count but two exits with code 2 before any UI is made.
        if (args.Length != 2) {
            Environment.Exit(2);
        }

        Application.EnableVisualStyles();
        using (NotifyIcon icon = new NotifyIcon()) {
            bool shown = false;
            // Set only if the balloon actually appears; read after the loop ends.
            icon.BalloonTipShown += delegate { shown = true; };
            icon.Icon = SystemIcons.Information;
            icon.Text = "微信接手器";
            icon.Visible = true;
            icon.BalloonTipTitle = args[0];
            icon.BalloonTipText = args[1];
            icon.BalloonTipIcon = ToolTipIcon.Info;
            Timer timer = new Timer();
            timer.Interval = 8000;
            timer.Tick += delegate {
                timer.Stop();
                icon.Visible = false;
                Application.ExitThread();
            };
            // An empty text is refused by ShowBalloonTip; the balloon then stays unshown.
            if (args[1].Length > 0) {
                icon.ShowBalloonTip(8000);
            }
            timer.Start();
            Application.Run();
            // An unshown balloon gives exit code 3; otherwise the code stays 0.
            if (!shown) {
                Environment.ExitCode = 3;
            }
        }
    }
}
