/*
 * A sheet for choosing which photos and videos to send to a chat, each with its own caption, plus
 * a Standard or HD quality choice. _paths is the ordered list, _captions holds captions keyed by
 * path, and _selected indexes the item shown large. Select loads that item's preview and caption,
 * then calls Rebuild to redraw the thumbnail strip and the Send button. Remove and AddMore change
 * _paths and then go through Select. Only Send sets Outcome, so Cancel, the window's close button
 * or removing the last item all leave it null.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Soltetor.Core.Chat;
using Microsoft.Win32;

namespace Soltetor.App.Views;

// Media composer: which photos and videos to send, each with its own caption, and
// whether to keep their full size (HD) or bring them down a little (Standard).
public sealed class MediaSendWindow : Sheet
{
    /// <summary>
    /// Caption is null when the user left it blank or typed only whitespace; otherwise it is
    /// trimmed.
    /// </summary>
    public sealed record Item(string Path, string? Caption);
    /// <summary>
    /// Hd is true only when the HD radio button was checked at send time.
    /// </summary>
    public sealed record Result(IReadOnlyList<Item> Items, bool Hd);

    public Result? Outcome { get; private set; }

    private readonly List<string> _paths;
    /// <summary>
    /// Captions are keyed by path rather than by index, so removing an item does not shift its
    /// caption onto a neighbour; paths are kept distinct, so keys never collide.
    /// </summary>
    private readonly Dictionary<string, string?> _captions = new();
    private int _selected;

    private readonly Image _preview;
    private readonly Grid _stage;
    private readonly TextBlock _stageNote;
    private readonly Border _playBadge;
    private readonly TextBox _caption;
    private readonly WrapPanel _strip;
    private readonly RadioButton _standard, _hd;
    private readonly Button _send;
    private readonly string _chatName;

    public MediaSendWindow(Window owner, IEnumerable<string> paths, string chatName) : base(owner, 640)
    {
        // Distinct keeps the first occurrence's order and makes each path a unique caption key.
        _paths = paths.Distinct().ToList();
        _chatName = chatName;
        Title("Send to " + chatName);

        _preview = new Image { Stretch = Stretch.Uniform };
        _stage = new Grid
        {
            Height = 340,
            Background = new SolidColorBrush(Color.FromRgb(16, 20, 32)),
        };
        _stageNote = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(30),
        };
        // Children added later draw on top, so the note and then the play badge sit over the
        // preview.
        _stage.Children.Add(_preview);
        _stage.Children.Add(_stageNote);
        _playBadge = new Border
        {
            Width = 52, Height = 52, CornerRadius = new CornerRadius(26),
            Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
            Child = Ui.Icon("\uE768", 20, Brushes.White),
            IsHitTestVisible = false,
        };
        _stage.Children.Add(_playBadge);
        Add(new Border { CornerRadius = new CornerRadius(14), ClipToBounds = true, Child = _stage }, 12);

        _caption = Ui.Field("Add a caption");
        _caption.MaxLength = 1024;
        _caption.TextChanged += (_, _) =>
        {
            // This also fires when Select assigns _caption.Text, but _selected already points at
            // the new path by then, so it only writes that path's own caption back. Paths that
            // never had a caption end up stored as "", which Send turns into null.
            if (_selected < _paths.Count) _captions[_paths[_selected]] = _caption.Text;
        };
        _caption.KeyDown += (_, e) =>
        {
            // Enter sends the whole batch, and Handled stops the key from being processed further.
            if (e.Key == Key.Return)
            {
                Send();
                e.Handled = true;
            }
        };
        Add(_caption, 12);

        _strip = new WrapPanel();
        var strip = new ScrollViewer
        {
            Content = _strip,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 160,
        };
        Add(strip, 12);

        _standard = new RadioButton { Content = "Standard", IsChecked = true, GroupName = "quality", Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
        _hd = new RadioButton { Content = "HD", GroupName = "quality", VerticalAlignment = VerticalAlignment.Center };
        var quality = new StackPanel { Orientation = Orientation.Horizontal };
        quality.Children.Add(new TextBlock { Text = "Quality", FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("Ink"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) });
        quality.Children.Add(_standard);
        quality.Children.Add(_hd);
        _standard.ToolTip = "Smaller and quicker: photos as JPEG up to 1600 px, without location or camera details. Videos as they are.";
        _hd.ToolTip = "The original files, unchanged.";
        Add(quality, 12);

        var quality_note = Ui.Text("Standard sends photos up to 1600 px without location. HD sends the originals.", "Caption");
        quality_note.TextWrapping = TextWrapping.Wrap;
        Add(quality_note, 4);

        _send = Ui.Button("Send", Send, "ProminentButton");
        Add(Ui.Buttons(Ui.Button("Cancel", Close, "GlassButton"), _send), 18);

        // With an empty path list, Select only rebuilds, leaving just the add tile and a disabled
        // Send.
        Loaded += (_, _) =>
        {
            Select(0);
            _caption.Focus();
        };
    }

    private void Rebuild()
    {
        _strip.Children.Clear();
        for (var i = 0; i < _paths.Count; i++)
        {
            // A for loop shares one variable across iterations, so the click handlers need this
            // per-iteration copy; otherwise each would see the final value of i.
            var index = i;
            var path = _paths[i];
            var grid = new Grid { Width = 64, Height = 64 };
            grid.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, 64, 64), 10, 10);
            grid.Children.Add(new Border { Background = Ui.Brush("Tile") });
            var thumb = new Image { Stretch = Stretch.UniformToFill };
            grid.Children.Add(thumb);
            // Thumbnails are requested at 128 wide, twice the 64 px tile.
            LoadPicture(path, 128, thumb);
            if (MediaInfo.IsVideoMime(MimeTypes.Of(path)))
                grid.Children.Add(new Border
                {
                    Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                    Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)),
                    Child = Ui.Icon("\uE768", 10, Brushes.White), IsHitTestVisible = false,
                });

            var pick = new Button
            {
                Style = Ui.Res<Style>("PlainButton"), Padding = new Thickness(0),
                Content = new Border
                {
                    BorderThickness = new Thickness(2.5),
                    BorderBrush = i == _selected ? Ui.Brush("Deep") : Brushes.Transparent,
                    CornerRadius = new CornerRadius(12), Child = grid,
                },
                Margin = new Thickness(0, 0, 8, 8),
                ToolTip = Path.GetFileName(path),
            };
            AutomationProperties.SetName(pick, Path.GetFileName(path));
            pick.Click += (_, _) => Select(index);

            var wrap = new Grid();
            wrap.Children.Add(pick);
            var remove = new Button
            {
                Style = Ui.Res<Style>("PlainButton"), Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -4, 4, 0),
                ToolTip = "Remove",
                Content = new Border
                {
                    Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
                    Background = new SolidColorBrush(Color.FromArgb(204, 32, 32, 32)),
                    Child = Ui.Icon("\uE711", 8, Brushes.White),
                },
            };
            AutomationProperties.SetName(remove, "Remove " + Path.GetFileName(path));
            remove.Click += (_, _) => Remove(index);
            wrap.Children.Add(remove);
            _strip.Children.Add(wrap);
        }

        var add = new Button
        {
            Style = Ui.Res<Style>("PlainButton"), Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 8, 8),
            ToolTip = "Add more",
            Content = new Border
            {
                Width = 68, Height = 68, CornerRadius = new CornerRadius(12),
                BorderBrush = Ui.Brush("Separator"), BorderThickness = new Thickness(1.5),
                Background = Ui.Brush("Tile"),
                Child = Ui.Icon("\uE710", 18),
            },
        };
        AutomationProperties.SetName(add, "Add more photos or videos");
        add.Click += (_, _) => AddMore();
        _strip.Children.Add(add);

        var count = _paths.Count;
        // One item shows "Send" and three show "Send 3"; with zero it shows "Send" but is
        // disabled.
        _send.Content = count <= 1 ? "Send" : $"Send {count}";
        _send.IsEnabled = count > 0;
    }

    private void Select(int index)
    {
        if (_paths.Count == 0)
        {
            Rebuild();
            return;
        }
        // An out-of-range index is pulled into range, e.g. 5 with three paths becomes 2.
        _selected = Math.Clamp(index, 0, _paths.Count - 1);
        var path = _paths[_selected];

        // The old picture and note are cleared first, so the previous item never lingers while the
        // new one loads asynchronously.
        _preview.Source = null;
        _stageNote.Text = "";
        _playBadge.Visibility = MediaInfo.IsVideoMime(MimeTypes.Of(path)) ? Visibility.Visible : Visibility.Collapsed;
        LoadPicture(path, 900, _preview, none: () =>
        {
            // Documents, and anything the preview cannot show, are still sent as they are.
            _stageNote.Text = Path.GetFileName(path) + "\nNo preview: it will be sent as it is.";
        });

        _caption.Text = _captions.GetValueOrDefault(path) ?? "";
        _caption.CaretIndex = _caption.Text.Length;
        // The strip is rebuilt so the highlighted border follows the selection; this also reloads
        // every thumbnail.
        Rebuild();
    }

    // Photos and videos both open with an actual picture on screen.
    private static async void LoadPicture(string path, int width, Image image, Action? none = null)
    {
        // The ticket stored in image.Tag marks the newest request for this Image, so a slower
        // earlier load cannot overwrite a newer one.
        var mime = MimeTypes.Of(path);
        var ticket = new object();
        image.Tag = ticket;
        BitmapSource? picture = null;
        try
        {
            // Videos are decoded to their first frame with the width capped at 640, so the 900
            // preview asks for 640 and the 128 thumbnail keeps 128.
            picture = MediaInfo.IsVideoMime(mime)
                ? await VideoFrames.FirstFrameAsync(path, Math.Min(width, 640))
                : MediaPictures.Load(path, width);
        }
        catch
        {
            // Any failure counts as having no picture, so the none callback runs instead of the
            // async void method throwing.
            picture = null;
        }
        // A newer load into the same image has started since, so this result is out of date.
        if (!ReferenceEquals(image.Tag, ticket)) return;
        if (picture != null) image.Source = picture;
        else none?.Invoke();
    }

    private void Remove(int index)
    {
        // Stale or invalid indexes are ignored.
        if (index < 0 || index >= _paths.Count) return;
        _captions.Remove(_paths[index]);
        _paths.RemoveAt(index);
        if (_paths.Count == 0)
        {
            Close();
            return;
        }
        // The selection stays on the same item or moves to the previous one. With 2 selected,
        // removing 1 selects 1, which is the same item. With 1 selected, removing 1 selects 0.
        // With 0 selected, removing 0 stays at 0, which is now the next item. The Min keeps the
        // result inside the shortened list.
        Select(Math.Min(_selected >= index && _selected > 0 ? _selected - 1 : _selected, _paths.Count - 1));
    }

    private void AddMore()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Add photos or videos for " + _chatName,
            Multiselect = true,
            Filter = "Photos and videos|*.jpg;*.jpeg;*.png;*.gif;*.heic;*.heif;*.webp;*.bmp;*.tif;*.tiff;*.mp4;*.mov;*.m4v;*.avi;*.mkv;*.wmv|All files|*.*",
        };
        // A cancelled dialog leaves the list untouched.
        if (dialog.ShowDialog(this) != true) return;
        foreach (var path in dialog.FileNames)
            if (MediaInfo.IsVisual(MimeTypes.Of(path)) && !_paths.Contains(path)) _paths.Add(path);
        // The current selection is re-shown and the strip rebuilt; if the list was empty, this
        // selects the first added file.
        Select(_selected);
    }

    private void Send()
    {
        // Guards Enter in the caption box when nothing is left to send.
        if (_paths.Count == 0) return;
        var items = _paths.Select(p =>
        {
            var caption = _captions.GetValueOrDefault(p);
            // For example, "  hi " becomes "hi", while "   " or a missing caption becomes null.
            return new Item(p, string.IsNullOrWhiteSpace(caption)
                ? null
                : caption.Trim());
        }).ToList();
        // IsChecked is a nullable bool, so only an explicit true counts as HD.
        Outcome = new Result(items, _hd.IsChecked == true);
        Close();
    }
}
