using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Soltetor.App.Controls;
using Soltetor.Core.Chat;
using Microsoft.Win32;
using static Soltetor.Core.Chat.PhotoViewer;

namespace Soltetor.App.Views;

/// <summary>
/// Whose photo is shown: a person's or a group's, with how to find its full copy and its thumbnail.
/// </summary>
public sealed record PhotoSubject(string Name, bool IsGroup, Func<string?> File, Func<byte[]?> Thumb)
{
    /// <summary>
    /// Both sources are asked fresh on each call, so the answer can change as the full copy or
    /// thumbnail arrives.
    /// </summary>
    public bool HasPhoto => File() is not null || Thumb() is { Length: > 0 };

    public static PhotoSubject Person(ChatService chat, string peerId, string name) =>
        new(name, false, () => chat.PhotoFile(peerId), () => null);

    public static PhotoSubject Group(ChatService chat, string g, string name) =>
        new(name, true, () => chat.GroupPhotoFile(g), () => chat.GroupPhotoThumb(g));

    public static PhotoSubject Of(ChatService chat, ConversationSummary c) =>
        c.GroupId is { } g ? Group(chat, g, c.Name) : Person(chat, c.PeerId, c.Name);
}

/// <summary>
/// A person's or group's photo, full screen and zoomable.
///
/// You can zoom with the wheel, with Ctrl + and Ctrl −, back with Ctrl 0, and by double-clicking; once it is
/// zoomed you can drag it. Escape, the close button, or a single click on the black around it closes it;
/// clicking the photo does not. The zoom itself is <c>Core.Chat.PhotoViewer</c>'s calculation — this file
/// only applies it to this window.
///
/// The zoom keeps the point under the mouse (or the middle of the window, from the keyboard) where it is,
/// and <c>ClampPan</c> stops you panning the picture past its edges.
///
/// The full copy is shown once it is there; until then the thumbnail is, and the picture is looked for
/// again whenever the chat changes.
/// </summary>
public sealed class PhotoViewerWindow : Window
{
    private readonly PhotoSubject _subject;
    private readonly Core.Chat.ChatService? _chat;
    private readonly Grid _stage = new() { ClipToBounds = true, Background = Brushes.Black };
    private readonly Grid _zoomHost = new() { RenderTransformOrigin = new Point(0, 0) };
    private readonly Image _image = new() { Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _status = new() { Foreground = new SolidColorBrush(Color.FromRgb(184, 192, 208)), FontSize = 12, Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly ScaleTransform _scale = new(1, 1);
    private readonly TranslateTransform _pan = new();
    private Point? _pressedAt;
    private bool _pressedOnImage;
    private bool _dragged;
    private Point _panFrom;
    private string? _shownFile;

    private readonly Action _changed;
    private readonly DispatcherTimer _closeTimer = new();

    /// <summary>
    /// Opens <paramref name="subject"/>'s photo, if it has one. Returns whether it did — there is nothing to
    /// open when there is no picture at all.
    /// </summary>
    public static bool Open(DependencyObject? from, PhotoSubject subject, Core.Chat.ChatService? chat = null, Action? edit = null)
    {
        if (!subject.HasPhoto) return false;
        var owner = from is null ? null : Window.GetWindow(from);
        // With no window found from the element, the main window becomes the owner.
        owner ??= Application.Current.MainWindow;
        new PhotoViewerWindow(owner!, subject, chat, edit).Show();
        return true;
    }

    private PhotoViewerWindow(Window owner, PhotoSubject subject, Core.Chat.ChatService? chat, Action? edit)
    {
        Owner = owner;
        _subject = subject;
        _chat = chat;
        var name = subject.Name + "'s photo";
        Title = name;
        Background = Brushes.Black;
        WindowStyle = WindowStyle.None;
        WindowState = WindowState.Maximized; // whole screen
        ShowInTaskbar = false;
        FontFamily = Ui.Res<FontFamily>("UiFont");
        AutomationProperties.SetName(this, name);

        var chrome = new Grid();
        chrome.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        chrome.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var bar = new DockPanel { Margin = new Thickness(16, 10, 8, 10) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        Button("\uE74E", "Save as… (Ctrl+S)", SaveAs);
        // The viewer closes first, and the edit action runs afterwards from the dispatcher, once
        // this window's close has been handled.
        if (edit is not null) Button("\uE722", "Edit photo", () => { Close(); Dispatcher.BeginInvoke(edit); });
        Button("\uE711", "Close (Esc)", Close);
        DockPanel.SetDock(buttons, Dock.Right);
        bar.Children.Add(buttons);
        var words = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(new TextBlock { Text = subject.Name, Foreground = Brushes.White, FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        words.Children.Add(_status);
        bar.Children.Add(words);
        chrome.Children.Add(bar);

        AutomationProperties.SetName(_image, name);
        _zoomHost.RenderTransform = new TransformGroup { Children = { _scale, _pan } };
        _zoomHost.Children.Add(_image);
        _stage.Children.Add(_zoomHost);
        Grid.SetRow(_stage, 1);
        chrome.Children.Add(_stage);
        _stage.MouseWheel += (_, e) =>
        {
            Apply(new Gesture.Scale(e.Delta > 0 ? 1.2 : 1 / 1.2), e.GetPosition(_stage));
            e.Handled = true;
        };
        _stage.MouseLeftButtonDown += (_, e) =>
        {
            var at = e.GetPosition(_stage);
            // A second press within the double-click time stops the close that the first release
            // started. This is what lets a double-click zoom instead of close.
            _closeTimer.Stop();
            if (e.ClickCount == 2)
            {
                // Clearing this means the release that follows a double-click is not treated as a
                // click, and no drag starts.
                _pressedAt = null;
                Apply(new Gesture.DoubleTap(), at);
                e.Handled = true;
            }
            else
            {
                _pressedAt = at;
                _pressedOnImage = IsOnImage(e);
                _dragged = false;
                _panFrom = new Point(_pan.X, _pan.Y);
                // Mouse capture keeps the move and release events coming to the stage even when
                // the pointer leaves it mid-drag.
                _stage.CaptureMouse();
            }
        };
        _stage.MouseMove += (_, e) =>
        {
            if (_pressedAt is not { } from) return;
            var now = e.GetPosition(_stage);
            if (!_dragged && (Math.Abs(now.X - from.X) > 4 || Math.Abs(now.Y - from.Y) > 4)) _dragged = true;
            // The 4-pixel movement has to happen first, so a slightly shaky click still counts as
            // a click and not a drag.
            if (!_dragged || _scale.ScaleX <= 1.01) return; // a photo at the size it is shown is not dragged
            _stage.Cursor = Cursors.SizeAll;
            _pan.X = _panFrom.X + now.X - from.X;
            _pan.Y = _panFrom.Y + now.Y - from.Y;
            ClampPan();
        };
        _stage.MouseLeftButtonUp += (_, _) =>
        {
            // Only a press that started off the picture and did not move counts as a click that
            // may close the window.
            var clicked = _pressedAt is not null && !_dragged && !_pressedOnImage;
            _pressedAt = null;
            _stage.ReleaseMouseCapture();
            _stage.Cursor = null;
            // A single click outside the picture closes the window, but only once the time a double-click
            // would take has passed, and only when nothing is zoomed in at all, so letting go of a zoomed
            // photo does not close it. If it was a double-click after all, the timer was stopped on the
            // way in and this never runs.
            if (clicked && _scale.ScaleX <= 1.01) _closeTimer.Start();
        };
        _stage.SizeChanged += (_, _) => ClampPan();
        // The system double-click time is used with a floor of 100 ms, so a very small setting
        // cannot make the close fire almost at once.
        _closeTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(100, GetDoubleClickTime()));
        // The zoom is checked again when the timer fires, because the wheel or keyboard may have
        // zoomed in while it was waiting.
        _closeTimer.Tick += (_, _) => { _closeTimer.Stop(); if (_scale.ScaleX <= 1.01) Close(); };
        Closed += (_, _) => _closeTimer.Stop();
        Content = chrome;
        PreviewKeyDown += OnKey;
        // The chat may raise Changed from another thread, so loading is moved onto the UI thread.
        // After the window has closed or before it has loaded, nothing is done.
        _changed = () => Dispatcher.BeginInvoke(() => { if (IsLoaded) LoadPicture(); });
        if (_chat is not null) _chat.Changed += _changed;
        // Unsubscribing on close means the chat service does not keep the closed window alive or
        // call into it.
        Closed += (_, _) => { if (_chat is not null) _chat.Changed -= _changed; };
        Loaded += (_, _) => { LoadPicture(); Activate(); Focus(); };

        void Button(string glyph, string label, Action onClick)
        {
            var b = Ui.IconButton(glyph, label, onClick);
            ((TextBlock)b.Content!).Foreground = Brushes.White; // white on black, not the chrome's dark text
            AutomationProperties.SetName(b, label);
            buttons.Children.Add(b);
        }
    }

    [DllImport("user32.dll", EntryPoint = "GetDoubleClickTime")]
    private static extern uint NativeDoubleClickTime();

    private static uint GetDoubleClickTime()
    {
        try { return NativeDoubleClickTime(); } catch { return 500; } // the Windows default
    }

    /// <summary>
    /// Whether <paramref name="e"/> went down on the picture itself rather than on the black around it, so
    /// that a click on the photo does not close the window.
    /// </summary>
    private bool IsOnImage(MouseButtonEventArgs e)
    {
        // The position is taken in the Image's own coordinates, so the zoom and pan are already accounted for.
        if (_image.Source is null || _image.ActualWidth <= 0) return false;
        var at = e.GetPosition(_image);
        return at.X >= 0 && at.Y >= 0 && at.X <= _image.ActualWidth && at.Y <= _image.ActualHeight;
    }

    /// <summary>
    /// Puts a picture in. The full copy if it is there; otherwise the thumbnail, with the word to say a
    /// fuller one is being fetched; otherwise closes, for having nothing at all to show.
    /// </summary>
    private void LoadPicture()
    {
        var path = _subject.File();
        // Repeated Changed events do not reload the same full file. A thumbnail never sets
        // _shownFile, so the full copy replaces it as soon as it appears.
        if (path is not null && path == _shownFile) return; // already looking at the full one

        if (path is not null && Images.Load(path) is { } full) { _image.Source = full; _shownFile = path; _status.Text = ""; return; }
        // A thumbnail is only placed when nothing is shown yet, so it never replaces a full copy
        // already on screen.
        if (_image.Source is null && Thumbnails.Load(_subject.Thumb()) is { } thumb)
        {
            _image.Source = thumb;
            _status.Text = "Getting the full picture…";
            return;
        }
        // If a picture is already showing, it stays even when both sources have gone.
        if (_image.Source is null) Close();
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        switch (e.Key)
        {
            case Key.Escape: Close(); break;
            // Ctrl zooms around the middle of the stage, since the keyboard has no pointer
            // position. 1.25 and 0.8 undo each other.
            case Key.OemPlus or Key.Add when ctrl: Apply(new Gesture.Scale(1.25), Center); break;
            case Key.OemMinus or Key.Subtract when ctrl: Apply(new Gesture.Scale(0.8), Center); break;
            case Key.D0 or Key.NumPad0 when ctrl: Apply(new Gesture.Reset(), Center); break;
            case Key.S when ctrl: SaveAs(); break;
            default: return;
        }
        e.Handled = true;
    }

    private Point Center => new(_stage.ActualWidth / 2, _stage.ActualHeight / 2);

    private void Apply(Gesture gesture, Point at)
    {
        double old = _scale.ScaleX;
        double zoom = Zoom(old, gesture);
        // Keeps the point under the cursor fixed while zooming. That point's content sits at (at −
        // pan) / old, so the new pan is at − (at − pan) × zoom / old. At old 1, zoom 2, at.X 300
        // and pan 0, pan.X becomes 300 − 600 = −300, and the same spot stays under the mouse.
        _pan.X = at.X - (at.X - _pan.X) * (zoom / old);
        _pan.Y = at.Y - (at.Y - _pan.Y) * (zoom / old);
        _scale.ScaleX = _scale.ScaleY = zoom;
        ClampPan();
    }

    private void ClampPan()
    {
        double zoom = _scale.ScaleX;
        // At about actual size there is nothing to pan, so any offset left over from zooming back
        // down is dropped. Without this the picture could stay shifted off centre.
        if (zoom <= 1.001) { _pan.X = _pan.Y = 0; return; }
        double w = _stage.ActualWidth, h = _stage.ActualHeight;
        // The transform origin is the top-left corner, so the scaled picture spans w × zoom. Pan
        // may run from 0 (left edges together) to w − w × zoom (right edges together). At w 800
        // and zoom 2 that range is −800 to 0.
        _pan.X = Math.Clamp(_pan.X, w - w * zoom, 0);
        _pan.Y = Math.Clamp(_pan.Y, h - h * zoom, 0);
    }

    /// <summary>
    /// Saves the photo under a name of your choosing — the full copy, or failing that the thumbnail, as
    /// either a PNG or a JPEG depending on what it already is.
    /// </summary>
    private void SaveAs()
    {
        var full = _subject.File();
        // The thumbnail is read only when there is no full copy; whichever one is used is the one
        // sniffed and saved.
        byte[]? bytes = full is null ? _subject.Thumb() : null;
        if (full is null && bytes is null) return;
        try
        {
            // A PNG is recognisable by its first few bytes; anything else is saved as a JPEG.
            var sniff = new byte[8];
            // A file shorter than eight bytes leaves the rest of the buffer at zero, which means
            // it is not taken as a PNG.
            if (full is not null) using (var f = File.OpenRead(full)) f.Read(sniff, 0, sniff.Length);
            else Array.Copy(bytes!, sniff, Math.Min(sniff.Length, bytes!.Length));
            // Only the first four bytes of the PNG signature are compared.
            bool isPng = sniff[0] == 0x89 && sniff[1] == 0x50 && sniff[2] == 0x4E && sniff[3] == 0x47;
            var ext = isPng ? ".png" : ".jpg";
            var dialog = new SaveFileDialog
            {
                Title = "Save photo as",
                FileName = SafeName(_subject.Name) + ext,
                DefaultExt = ext,
                Filter = isPng ? "PNG picture|*.png|All files|*.*" : "JPEG picture|*.jpg;*.jpeg|All files|*.*",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            };
            if (dialog.ShowDialog(this) != true) return;
            if (full is not null) File.Copy(full, dialog.FileName, overwrite: true);
            else File.WriteAllBytes(dialog.FileName, bytes!);
            // The saved copy carries the downloaded mark whether it came from the full file or the
            // thumbnail.
            FileSafety.MarkFromInternet(dialog.FileName); // marked as downloaded, like any file that came from someone else
            _status.Text = "Saved";
        }
        catch (Exception ex)
        {
            Log.Error("PhotoViewer", "Couldn't save a photo", ex);
            _status.Text = "Couldn't save the photo";
        }
    }

    /// <summary>A filesystem-safe version of a person's or group's name, which is free text rather than a path.</summary>
    private static string SafeName(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Invalid characters become underscores. Trailing dots are trimmed because Windows does
        // not keep them at the end of a file name.
        var safe = new string(name.Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.'); // ASCII control characters are among GetInvalidFileNameChars()
        // A name that ends up empty, for example one made only of spaces or dots, falls back to
        // "Photo".
        return safe.Length == 0 ? "Photo" : safe;
    }
}
