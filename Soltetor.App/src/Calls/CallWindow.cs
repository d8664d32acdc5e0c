/*
 * Renders a call screen and hosts it in its own window. CallView keeps the last CallState together
 * with the photo, hidden flag and note. Each Show call restyles the text, picks between the
 * centred avatar stack and full-bleed remote video, and rebuilds the button row only when a field
 * that affects it has changed. Video frames arrive through RemoteFrame and LocalFrame on any
 * thread and are painted on the dispatcher into reused bitmaps; the first remote frame re-runs
 * Show so the layout can switch to full bleed. CallWindow creates the view, drives its
 * once-a-second Tick, and tells a caller-supplied callback when the user, rather than code, closes
 * it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Soltetor.App.Controls;
using Soltetor.Core.Calls;
using Soltetor.Core.Chat;

namespace Soltetor.App.Calls;

/// <summary>
/// The actions the call surface's buttons invoke.
/// </summary>
public sealed record CallActions(
    Action Accept, Action Decline, Action HangUp,
    Action ToggleMute, Action ToggleCamera, Action<UIElement> ChooseSpeaker);

/// <summary>
/// The call surface: full-bleed remote video while a video call is live,
/// otherwise a centred stack (avatar → name → status / note), with the
/// controls derived from the current CallState.
/// </summary>
public sealed class CallView : Grid
{
    /// <summary>
    /// Uniform stretch keeps the remote picture's aspect ratio, so a frame that doesn't match the
    /// pane is letterboxed rather than cropped.
    /// </summary>
    private readonly Image _remote = new Image { Stretch = System.Windows.Media.Stretch.Uniform, Visibility = Visibility.Collapsed };
    /// <summary>
    /// The render origin at the centre makes the horizontal flip happen in place; with the default
    /// top-left origin the mirrored image would be drawn outside its frame.
    /// </summary>
    private readonly Image _local = new Image { Stretch = System.Windows.Media.Stretch.UniformToFill, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new System.Windows.Media.ScaleTransform(-1, 1) };  // mirrored preview
    private readonly Border _localFrame;                                                        // small overlay camera preview
    private readonly StackPanel _head = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(24, 56, 24, 0) };
    private readonly Avatar _avatar = new Avatar { Size = 120 };
    private readonly Border _avatarRing;                                                        // the accent ring around the avatar
    private readonly TextBlock _name = new TextBlock { FontSize = 24, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _status = new TextBlock { FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) },
        _note = new TextBlock { FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MaxWidth = 320 };
    private readonly StackPanel _buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 36) };
    private readonly CallActions _actions;
    /// <summary>
    /// Starts as Idle; the first Show still builds buttons because the row is empty at that point.
    /// </summary>
    private CallState _state = CallState.Idle;
    /// <summary>
    /// The remote-video flag is set by the first painted remote frame and is not cleared anywhere
    /// in this class, so full bleed stays possible for the view's lifetime.
    /// </summary>
    private bool _hasRemoteVideo, _hidden;
    /// <summary>
    /// Kept so Draw can re-run Show with the same arguments once remote video first appears.
    /// </summary>
    private string _photo = null, _noteText = null;
    private System.Windows.Media.Imaging.WriteableBitmap _remoteBitmap, _localBitmap;
    private int _drawing; // bit 0: remote frame in flight, bit 1: local frame in flight

    public CallView(CallActions actions)
    {
        _actions = actions;
        ClipToBounds = true;
        Children.Add(_remote);
        _avatarRing = new Border { BorderThickness = new Thickness(4), CornerRadius = new CornerRadius(70), Padding = new Thickness(6),
            Child = _avatar, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 18) };
        _avatarRing.SetResourceReference(Border.BorderBrushProperty, "AccentSoft");
        _head.Children.Add(_avatarRing);
        _head.Children.Add(_name); _head.Children.Add(_status); _head.Children.Add(_note);
        Children.Add(_head);
        _localFrame = new Border { Width = 176, Height = 132, CornerRadius = new CornerRadius(12), ClipToBounds = true,
            Background = System.Windows.Media.Brushes.Black, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 16, 16, 0), BorderThickness = new Thickness(1),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF)),
            Child = _local, Visibility = Visibility.Collapsed };
        Children.Add(_localFrame);
        Children.Add(_buttons);
    }

    public void Show(CallState state, string photo, bool hidden, string note)
    {
        // Only these four fields and an empty row decide whether the buttons are rebuilt; a change
        // of peer name, photo or note alone restyles text but keeps the existing buttons and their
        // handlers.
        bool changed = state.Phase != _state.Phase || state.IsMuted != _state.IsMuted
                    || state.IsCameraOn != _state.IsCameraOn || state.IsVideo != _state.IsVideo
                    || _buttons.Children.Count == 0;
        _state = state; _photo = photo; _hidden = hidden; _noteText = note;
        // Full bleed needs all three: a video call, at least one remote frame already painted, and
        // the Active phase; otherwise the centred stack shows even during a video call.
        bool fullBleed = state.IsVideo && _hasRemoteVideo && state.Phase == CallPhase.Active;
        // Video calls always get a fixed dark stage with white ink, whatever the theme, so the
        // controls stay readable over video.
        Background = state.IsVideo ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0F, 0x11, 0x15)) : Ui.Brush("Background");
        var ink = state.IsVideo ? System.Windows.Media.Brushes.White : Ui.Brush("Ink");
        _name.Foreground = ink;
        _status.Foreground = state.IsVideo ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xC0, 0xFF, 0xFF, 0xFF)) : Ui.Brush("Secondary");
        _note.Foreground = _status.Foreground;

        // When hidden, the peer's name and photo are withheld from the visible text and the avatar
        // picture.
        _name.Text     = hidden ? (state.Phase == CallPhase.Incoming ? "Incoming call" : "Soltetor call") : state.PeerName;
        _avatar.NameText = state.PeerName;
        _avatar.Photo    = hidden ? null : photo;
        _avatarRing.Visibility = !fullBleed && !hidden ? Visibility.Visible : Visibility.Collapsed;
        _head.Margin = fullBleed ? new Thickness(24, 20, 24, 0) : new Thickness(24, 56, 24, 0);
        // A null or empty note collapses the line so it takes no vertical space.
        _note.Text = note ?? ""; _note.Visibility = string.IsNullOrEmpty(note) ? Visibility.Collapsed : Visibility.Visible;
        Tick();

        _remote.Visibility = fullBleed ? Visibility.Visible : Visibility.Collapsed;   // pane = the live call's remote video
        // The preview also requires a local bitmap, so it stays collapsed until the first local
        // frame has been painted; Draw's local branch then shows it.
        _localFrame.Visibility = state.IsVideo && state.IsCameraOn && _localBitmap != null && state.Phase is not (CallPhase.Idle or CallPhase.Ended)
            ? Visibility.Visible : Visibility.Collapsed;                               // "preview of yourself"
        if (changed) BuildButtons();
    }

    /// <summary>Refreshed once a second by the hosting window.</summary>
    public void Tick() => _status.Text = _state.Status(Rules.NowMs());

    // ---- Buttons ----

    private void BuildButtons()
    {
        _buttons.Children.Clear();
        // Idle and Ended have no case, so the row is left empty.
        switch (_state.Phase)
        {
            case CallPhase.Incoming:
                _buttons.Children.Add(RoundButton("\uE778", "Decline", "Bad", _actions.Decline));
                _buttons.Children.Add(Spacer(72));
                // The accept button's glyph differs between video and voice calls.
                _buttons.Children.Add(RoundButton(_state.IsVideo ? "\uE714" : "\uE717", "Accept", "Ok", _actions.Accept));
                break;
            case CallPhase.Outgoing:
            case CallPhase.Connecting:
            case CallPhase.Active:
                _buttons.Children.Add(RoundButton("\uE720", _state.IsMuted ? "Unmute" : "Mute", null, _actions.ToggleMute, _state.IsMuted));
                if (_state.IsVideo) _buttons.Children.Add(RoundButton("\uE714", "Camera", null, _actions.ToggleCamera, !_state.IsCameraOn));
                // The variable is declared first so the lambda can capture it; ChooseSpeaker then
                // receives the speaker button itself.
                Button speaker = null;
                speaker = RoundButton("\uE767", "Speaker", null, () => _actions.ChooseSpeaker(speaker));
                _buttons.Children.Add(speaker);
                _buttons.Children.Add(RoundButton("\uE778", "End", "Bad", _actions.HangUp));
                break;
        }
    }

    private static FrameworkElement Spacer(double width) => new Border { Width = width };

    private Button RoundButton(string glyph, string label, string tint, Action onClick, bool selected = false)
    {
        // A tint always wins; otherwise a selected toggle is inverted against the stage.
        bool video = _state.IsVideo;
        // Example: a muted voice call gives the mute button no tint and selected = true, so it
        // gets an Ink disc with a Background-coloured icon, inverted against the unselected
        // Panel-coloured buttons beside it.
        var background = tint != null ? Ui.Brush(tint)
                       : selected ? (video ? System.Windows.Media.Brushes.White : Ui.Brush("Ink"))
                       : (video ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF)) : Ui.Brush("Panel"));
        var foreground = tint != null ? System.Windows.Media.Brushes.White
                       : selected ? (video ? System.Windows.Media.Brushes.Black : Ui.Brush("Background"))
                       : (video ? System.Windows.Media.Brushes.White : Ui.Brush("Ink"));
        var disc = new Border { Width = 60, Height = 60, CornerRadius = new CornerRadius(30), Background = background,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = Ui.Icon(glyph, 22, foreground) };
        // Only untinted, unselected buttons on the light stage get an outline, since their Panel
        // disc could otherwise blend into the background.
        if (tint == null && !video && !selected) { disc.BorderBrush = Ui.Brush("Line"); disc.BorderThickness = new Thickness(1); }
        var content = new StackPanel();
        content.Children.Add(disc);
        content.Children.Add(new TextBlock { Text = label, FontSize = 12, Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center, Foreground = video ? System.Windows.Media.Brushes.White : Ui.Brush("Secondary") });
        var button = new Button { Style = Ui.Res<Style>("PlainButton"), Content = content, Margin = new Thickness(10, 0, 10, 0),
            Padding = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = label };
        // The content is a panel rather than text, so the label is set explicitly as the name
        // screen readers announce.
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => onClick();
        return button;
    }

    // ---- Frames — may arrive on any thread; painting is marshalled to the dispatcher ----

    public void RemoteFrame(SIPSorceryMedia.Abstractions.VideoSample sample) => Draw(sample.Sample, (int)sample.Width, (int)sample.Height, remote: true);
    public void LocalFrame(byte[] bgra, int width, int height) => Draw(bgra, width, height, remote: false);

    private void Draw(byte[] pixels, int width, int height, bool remote)
    {
        // Non-positive sizes are ignored, which also keeps the division below from dividing by
        // zero.
        if (width <= 0 || height <= 0) return;
        // The pixel depth is inferred from the buffer length. For example, 640 × 480 with
        // 1,228,800 bytes gives 4, and 921,600 bytes gives 3; any other result drops the frame.
        int bytesPerPixel = pixels.Length / (width * height);
        if (bytesPerPixel != 3 && bytesPerPixel != 4) return;
        // Coalescing: a new frame for a given pane is dropped while the
        // previous one for that same pane hasn't rendered yet, so the
        // dispatcher gets at most one of each.
        int flag = remote ? 1 : 2;
        // Interlocked.Or returns the value before the OR, so if this pane's bit was already set a
        // paint is still queued and the new frame is discarded.
        if ((System.Threading.Interlocked.Or(ref _drawing, flag) & flag) != 0) return;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
        {
            // Clears this pane's bit on the dispatcher thread.
            _drawing &= ~flag;  // release BEFORE rendering, so a frame arriving mid-paint queues another paint
            // Four-byte frames are written as Pbgra32 and three-byte frames as Bgr24.
            bool premultiplied = bytesPerPixel == 4;
            // The backing WriteableBitmap is reused across frames; a size
            // change rebuilds it.
            var target = remote
                ? (_remoteBitmap is { PixelWidth: var rw, PixelHeight: var rh } && rw == width && rh == height
                    ? _remoteBitmap
                    : _remoteBitmap = new System.Windows.Media.Imaging.WriteableBitmap(width, height, 96, 96,
                        premultiplied ? System.Windows.Media.PixelFormats.Pbgra32 : System.Windows.Media.PixelFormats.Bgr24, null))
                : (_localBitmap is { PixelWidth: var lw, PixelHeight: var lh } && lw == width && lh == height
                    ? _localBitmap
                    : _localBitmap = new System.Windows.Media.Imaging.WriteableBitmap(width, height, 96, 96,
                        premultiplied ? System.Windows.Media.PixelFormats.Pbgra32 : System.Windows.Media.PixelFormats.Bgr24, null));
            // The stride is one row of packed pixels, e.g. 640 × 4 = 2,560 bytes.
            target.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * bytesPerPixel, 0);
            // The first remote frame flips the flag and re-runs Show, which can switch the layout
            // to full bleed; later frames only replace the source.
            if (remote) { _remote.Source = target; if (!_hasRemoteVideo) { _hasRemoteVideo = true; Show(_state, _photo, _hidden, _noteText); } }
            else { _local.Source = target; _localFrame.Visibility = _state.IsVideo && _state.IsCameraOn && _state.Phase is not (CallPhase.Idle or CallPhase.Ended) ? Visibility.Visible : Visibility.Collapsed; }
        });
    }
}

/// <summary>
/// The floating call window hosting a CallView. It owns no timer but the
/// once-a-second status tick the content needs.
/// </summary>
public sealed class CallWindow : Window
{
    public CallView View { get; }
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so Tick can update the status text directly.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Set only by CloseQuietly; it stops Closing from reporting a user close and stops Escape from
    /// closing again.
    /// </summary>
    private bool _closingFromCode;
    private readonly Action _closed;

    /// <summary>
    /// The callback passed in runs when the window closes by any route other than CloseQuietly: the
    /// caption button, Escape, or a system close.
    /// </summary>
    public CallWindow(CallActions actions, Action closedByUser)
    {
        _closed = closedByUser;
        Title = "Soltetor call"; Width = 440; Height = 660; MinWidth = 360; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = Ui.Res<System.Windows.Media.FontFamily>("UiFont");
        Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/soltetor.ico"));
        View = new CallView(actions);
        Content = View;
        // Runs once the native window handle exists, which chrome changes on the window need.
        SourceInitialized += (_, _) => { Theme.ApplyChrome(this); };
        _clock.Tick += (_, _) => View.Tick();
        _clock.Start();
        // The clock is stopped on every close, quiet or not, so the view is not ticked after
        // closing.
        Closing += (_, _) => { _clock.Stop(); if (!_closingFromCode) _closed(); };
        KeyDown += (_, e) => { if (e.Key == Key.Escape && !_closingFromCode) Close(); };
    }

    /// <summary>Programmatic close: does not report a close by the user.</summary>
    public void CloseQuietly() { _closingFromCode = true; Close(); }

    /// <summary>Video calls get a bigger window (880 × 640).</summary>
    public void FitTo(bool video)
    {
        // Only grows the window: voice calls, and windows already 800 or more wide, are left
        // alone.
        if (!video || Width >= 800) return;
        double centre = Left + Width / 2;
        Width = 880; Height = 640;
        // Example: Left 100 and Width 440 give centre 320, so the new Left is 320 − 440 = −120,
        // clamped to 0 to keep the left edge on the primary screen.
        this.Left = Math.Max(0, centre - Width / 2);  // keep the window centred on where it was
    }

    /// <summary>Brings the window forward while an incoming ring is held. Off = back to a normal window.</summary>
    public void Ring(bool ringing)
    {
        // Topmost is set or cleared on every call, so Ring(false) is what returns the window to
        // normal stacking.
        Topmost = ringing;
        if (!ringing) return;
        // A minimized window is restored first so Activate has something visible to bring forward.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Windows may refuse focus-stealing by a process that isn't the
        // foreground one, so the taskbar entry is flashed as well; a failure
        // to flash is ignored.
        try
        {
            // FLASHW_ALL with FLASHW_TIMERNOFG flashes caption and taskbar button until the window
            // comes to the foreground; cbSize must be the struct's marshalled size.
            var info = new FLASHWINFO { cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(), hwnd = new WindowInteropHelper(this).Handle,
                dwFlags = /* FLASHW_ALL | FLASHW_TIMERNOFG */ 3 | 0x0000000C, uCount = uint.MaxValue };
            FlashWindowEx(ref info);
        }
        catch { }
    }

    [DllImport("user32.dll")] private static extern bool FlashWindowEx(ref FLASHWINFO info);
    /// <summary>
    /// The field order and types match the Win32 FLASHWINFO layout that FlashWindowEx reads;
    /// dwTimeout is left at 0.
    /// </summary>
    private struct FLASHWINFO { public uint cbSize; public nint hwnd; public uint dwFlags, uCount, dwTimeout; }
}
