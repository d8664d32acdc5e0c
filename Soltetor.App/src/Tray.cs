using System.Windows.Forms;

namespace Soltetor.App;

/// <summary>The tray icon: opens the window, and announces new messages.</summary>
public sealed class Tray : IDisposable
{
    private readonly NotifyIcon _icon;
    /// <summary>
    /// Only the latest balloon's action is kept; a newer Notify replaces it before an older balloon
    /// is clicked.
    /// </summary>
    private Action? _onClick;

    public Tray(MainWindow window, Action quit)
    {
        // The icon is loaded from the application's own resources; a missing resource throws here.
        var stream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/soltetor.ico"))!.Stream;
        var menu = new ContextMenuStrip();
        _icon = new NotifyIcon
        {
            Icon = new System.Drawing.Icon(stream),
            Text = "Soltetor",
            Visible = true,
            ContextMenuStrip = menu
        };
        menu.Items.Add("Open Soltetor", null, (_, _) => window.Reveal());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit Soltetor", null, (_, _) => quit());
        // Only the left button opens the window; the right button shows the menu.
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) window.Reveal(); };
        _icon.BalloonTipClicked += (_, _) => { window.Reveal(); _onClick?.Invoke(); };
    }

    public void Notify(string title, string text, Action onClick)
    {
        _onClick = onClick;
        // Shown for 5000 ms, though Windows may decide the actual duration.
        _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.None);
    }

    /// <summary>
    /// Zero or a negative count shows just the name.
    /// </summary>
    public void SetCount(int count) => _icon.Text = count > 0 ? $"Soltetor: {count} new" : "Soltetor";

    public void Dispose()
    {
        // Hidden before disposing so the icon doesn't linger in the tray.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
