using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Soltetor.App.Views;
using Soltetor.Core;
using Soltetor.Core.Identity;

namespace Soltetor.App;

public sealed class MainWindow : Window {
    private ShellView? _shell;
    public ShellView? Shell => _shell;
    private readonly ContentControl _body = new();
    private readonly FrameworkElement _lockScreen;
    private ContactCard? _pendingInvite;
    /// <summary>
    /// Starts at -1, which no count can equal, so the first SetBadge, even with 0, always gets past
    /// the unchanged check.
    /// </summary>
    private int _badge = -1;
    private bool _toldAboutTray;

    public MainWindow() {
        Title = "Soltetor";
        Width = 1180;
        Height = 780;
        MinWidth = 860;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = Ui.Res<System.Windows.Media.FontFamily>("UiFont");
        Background = Ui.Brush("Background");
        Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/soltetor.ico"));
        // The taskbar mirrors the tray: the same count as an overlay badge.
        TaskbarItemInfo = new System.Windows.Shell.TaskbarItemInfo();
        Activated += (_, _) => InFrontChanged();
        Deactivated += (_, _) => InFrontChanged();
        // Hiding to the tray doesn't deactivate this window, so "away from here" is also
        // hiding or losing the screen.
        IsVisibleChanged += (_, _) => InFrontChanged();
        App.Services.Account.Changed += () => Dispatcher.BeginInvoke(Show);
        _lockScreen = LockScreen();
        // The lock screen rides over everything, so what's behind it is never seen.
        var host = new Grid();
        host.Children.Add(_body);
        host.Children.Add(_lockScreen);
        Content = host;
        var appLock = App.Services.Lock;
        appLock.Changed += () => Dispatcher.BeginInvoke(ShowLock);
        // The chrome needs the window's handle, which isn't there until the window has been shown.
        SourceInitialized += (_, _) => Theme.ApplyChrome(this);
        Theme.Changed += () => Dispatcher.BeginInvoke(() => {
            Theme.ApplyChrome(this);
            Background = Ui.Brush("Background");
            _lockScreen.SetValue(Panel.BackgroundProperty, Ui.Brush("Background"));
            // Every surface appearance is read once, when a surface is built, so a change
            // while one is standing needs it built again. What's open survives the trip.
            var shown = _shell?.TearDown();
            _shell = null;
            Show();
            if (shown != null) _shell?.Restore(shown);
        });
        // Closing for real only comes from the tray menu, so closing the window
        // just puts it away (see OnClosing). The app stays alive either way.
        // Coming back to it, or taking it off the screen, is what ends a lock's grace.
        StateChanged += (_, _) => WindowSeen();
        IsVisibleChanged += (_, _) => WindowSeen();
        // The unlock prompt waits until the window has drawn, so the lock screen is already on
        // screen behind it.
        ContentRendered += (_, _) => { if (appLock.IsLocked) appLock.UnlockAsync(this); };
        // The lock screen is set before the first Show, so a locked app never shows its body even
        // for a frame.
        ShowLock();
        Show();
    }

    /// <summary>True while the window is up, not minimized, not locked, and one of our
    /// own windows has focus. Focus lives on a dispatcher turn of its own, so this waits
    /// one out.</summary>
    private void InFrontChanged() => Dispatcher.BeginInvoke(() => {
        if (App.Services.Chat is { } chat)
            chat.IsInFront = IsVisible && WindowState != WindowState.Minimized
                && !App.Services.Lock.IsLocked
                && System.Windows.Application.Current.Windows.OfType<Window>().Any(w => w.IsActive);
    }, System.Windows.Threading.DispatcherPriority.Input);

    public void SetBadge(int count) {
        // Skips redrawing the overlay bitmap and updating the tray when nothing changed.
        if (count == _badge) return;
        _badge = count;
        TaskbarItemInfo.Overlay = count > 0 ? BadgeImage(count) : null;
        TaskbarItemInfo.Description = count > 0 ? $"Soltetor: {count} new" : "Soltetor";
        App.SetTrayCount(count);
    }

    /// <summary>The small red badge, with the count on it.</summary>
    public System.Windows.Media.ImageSource BadgeImage(int count) {
        // Three characters at most, so the text fits the 32-pixel circle. The font shrinks with
        // length: 20 for "7", 16 for "42", 12 for "99+".
        var text = count > 99 ? "99+" : count.ToString();
        var visual = new System.Windows.Media.DrawingVisual();
        using (var dc = visual.RenderOpen()) {
            dc.DrawEllipse(Ui.Brush("Danger"), new System.Windows.Media.Pen(System.Windows.Media.Brushes.White, 2),
                new System.Windows.Point(16, 16), 15, 15);
            var formatted = new System.Windows.Media.FormattedText(
                text, System.Globalization.CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface(FontFamily, System.Windows.FontStyles.Normal,
                    System.Windows.FontWeights.Bold, System.Windows.FontStretches.Normal),
                text.Length == 1 ? 20 : text.Length == 2 ? 16 : 12,
                System.Windows.Media.Brushes.White, 1);
            // Centres the text on the circle's centre at (16, 16). Text 10 wide and 14 high starts
            // at (11, 9).
            dc.DrawText(formatted, new System.Windows.Point(16 - formatted.Width / 2, 16 - formatted.Height / 2));
        }
        // 32 by 32 holds the circle: radius 15 around 16, plus half of the 2-wide pen, reaches
        // exactly to each edge.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            32, 32, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    private void Show() {
        // This class's own Show hides Window.Show, so the base call is needed here; calling Show
        // would land back in this method.
        if (!IsVisible) base.Show();
        if (App.Services.Account.Current is Account.State.Ready ready) {
            App.Services.Start(ready.Identity, ready.Profile);
            InFrontChanged();
            if (_shell == null) _body.Content = _shell = new ShellView(App.Services);
            else _shell.ProfileChanged(ready.Profile);
            if (_pendingInvite is { } pending) {
                // Cleared before being handed over, so the invite is opened once only.
                _pendingInvite = null;
                _shell.OpenInvite(pending);
            }
        } else if (App.Services.Account.Current is Account.State.NeedsOnboarding) {
            // Without a ready account the shell goes, and the badge is cleared along with it.
            _shell?.TearDown();
            _shell = null;
            SetBadge(0);
            // The callback keeps the invite chosen during onboarding, so the Show that follows
            // Ready opens it in the shell.
            _body.Content = new OnboardingView(App.Services.Account, _pendingInvite, card => _pendingInvite = card);
        } else if (App.Services.Account.Current is Account.State.Failed f)
            _body.Content = Ui.Page("Couldn't open Soltetor", f.Message);
    }

    /// <summary>An invite clicked on the web page, carrying the sender's whole card. With an
    /// identity it goes to the shell; without one, the welcome screen asks the person to
    /// review it and create the identity it needs.</summary>
    public void OpenInvite(ContactCard card) {
        Log.Info("App", "Opening an invite");
        if (_shell != null && App.Services.Account.Current is Account.State.Ready) {
            _shell.OpenInvite(card);
        } else {
            // Kept even when the welcome screen shows it, so it reaches the shell once the account
            // is ready.
            _pendingInvite = card;
            (_body.Content as OnboardingView)?.ShowInvite(card);
        }
    }

    public void Reveal() {
        base.Show();
        // Show alone leaves a minimized window minimized.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
        e.Cancel = true;
        Hide();
        // Say so once, the first time, so quitting never means hunting for the icon.
        if (!_toldAboutTray) { _toldAboutTray = true; App.Notify("Soltetor is still running",
            "Messages keep arriving. Right-click the Soltetor icon in the taskbar corner to quit."); }
    }

    private void WindowSeen() {
        // Any state other than shown and not minimized counts as leaving.
        if (IsVisible && WindowState != WindowState.Minimized) App.Services.Lock.Returned(this);
        else App.Services.Lock.Left();
    }

    private void ShowLock() {
        var locked = App.Services.Lock.IsLocked;
        if (locked)
            // Other windows would show past the lock, so they're closed.
            foreach (var window in Application.Current.Windows.OfType<Window>().Where(w => w != this).ToList()) {
                // One window failing to close doesn't stop the others from closing.
                try { window.Close(); } catch (Exception ex) { Log.Error("Lock", "Couldn't close a window", ex); }
            }
        _lockScreen.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        // Disabled as well as covered, so keyboard input can't reach controls under the lock
        // screen.
        _body.IsEnabled = !locked;
        if (!locked) _body.Focus();
        // Locking or unlocking changes whether the window counts as in front.
        InFrontChanged();
    }

    private FrameworkElement LockScreen() {
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new Image {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/soltetor-icon.png")),
            Width = 96, Height = 96, Margin = new Thickness(0, 0, 0, 18),
        });
        var headline = Ui.Text("Soltetor is locked", "Headline");
        headline.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(headline);
        var unlock = Ui.Button("Unlock", () => App.Services.Lock.UnlockAsync(this), "ProminentButton", true);
        unlock.HorizontalAlignment = HorizontalAlignment.Center;
        unlock.Margin = new Thickness(0, 16, 0, 0);
        panel.Children.Add(unlock);
        var locked = new Grid { Background = Ui.Brush("Background") };
        locked.Children.Add(panel);
        // The words behind the picture: what a screen reader reads when the screen changes.
        System.Windows.Automation.AutomationProperties.SetName(locked, "Soltetor is locked");
        return locked;
    }
}
