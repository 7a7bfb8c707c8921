/*
 * Builds a fixed-size, centered splash dialog with a dark header, a status label, a marquee
 * progress bar and a footer note, and blocks every close attempt until the caller sets AllowClose.
 * While the window is open, callers change the status line through UpdateStatus.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

internal sealed class StartupView : Form
{
    private readonly Label status;
    /// <summary>
    /// Read on each FormClosing, so it must be set to true before calling Close, or the close is
    /// cancelled.
    /// </summary>
    public bool AllowClose;

    public StartupView()
    {
        Text = "微信接手器";
        ClientSize = new Size(540, 270);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(245, 245, 242);
        Font = new Font("Microsoft YaHei UI", 10);

        Panel hero = new Panel { BackColor = Color.FromArgb(17, 17, 17), Dock = DockStyle.Top, Height = 122 };
        hero.Controls.Add(new Label { Text = "微信接手器", ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 24, FontStyle.Bold), AutoSize = true, Location = new Point(28, 20) });
        hero.Controls.Add(new Label { Text = "1.0.15  /  离线安装版", ForeColor = Color.FromArgb(255, 229, 0), AutoSize = true, Location = new Point(32, 78) });
        Controls.Add(hero);
        // AutoSize is off so long messages wrap inside the fixed 476 by 32 area instead of
        // resizing the label.
        status = new Label { Text = "正在准备…", AutoSize = false, Location = new Point(32, 150), Size = new Size(476, 32), ForeColor = Color.FromArgb(17, 17, 17) };
        Controls.Add(status);
        Controls.Add(new ProgressBar { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 24, Location = new Point(32, 195), Size = new Size(476, 8) });
        Controls.Add(new Label { Text = "独立运行环境 · 数据留在本机", AutoSize = true, Location = new Point(32, 224), ForeColor = Color.FromArgb(98, 102, 95), Font = new Font("Microsoft YaHei UI", 9) });
        // If extraction fails, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!AllowClose) e.Cancel = true; };
    }

    /// <summary>
    /// Writes the label directly, so call it on the thread that created the form.
    /// </summary>
    public void UpdateStatus(string value)
    {
        status.Text = value;
    }
}
/// <summary>
/// Counters stays null until some code assigns it.
/// </summary>
internal class CounterStore { internal static Dictionary<string, int> Counters; }
