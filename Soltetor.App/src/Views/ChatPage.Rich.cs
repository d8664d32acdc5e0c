/*
 * Handles the pinned-message banner, multi-message selection mode and the media tiles of a chat
 * page. Selection state is shared across these methods in _selected (a set of ids), _anchor and
 * _selecting. Entering or leaving the mode calls Rebuild, but a change while the mode is on only
 * restyles rows through MarkRow and UpdateBars. The bulk actions filter Selected(), pass the
 * result to Chat or Dialogs, and most of them leave the mode once they finish. MediaContent sizes
 * a tile with TileSize and builds it with MediaTile, which layers the image, overlays, progress
 * and tap handling; the time then goes under the caption or onto the picture.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Soltetor.App.Controls;
using Soltetor.Core.Chat;
using Clipboard = System.Windows.Clipboard;
using MediaColor = System.Windows.Media.Color;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace Soltetor.App.Views;

public sealed partial class ChatPage
{
    // banner and selection
    void ShowPin()
    {
        // With nothing pinned the banner is hidden, and _pinIndex is left as it is.
        if (_pins.Count == 0)
        {
            _pinBanner.Visibility = Visibility.Collapsed;
            return;
        }
        // If the list has shrunk below the stored index, the banner restarts at the first pin
        // instead of indexing out of range.
        if (_pinIndex >= _pins.Count) _pinIndex = 0;
        var pin = _pins[_pinIndex];
        _pinText.Text = Quote.Preview(pin.Text, pin.File);
        // The counter appears only with two or more pins: index 1 of 3 pins reads "2 of 3".
        _pinCount.Text = _pins.Count > 1 ? $"{_pinIndex + 1} of {_pins.Count}" : "";
        _pinBanner.Visibility = Visibility.Visible;
    }

    void NextPin()
    {
        if (_pins.Count == 0) return;
        // The clamped current pin is jumped to before the index advances, so the banner then
        // previews the next pin. With 3 pins and index 2, it jumps to pin 2 and the index wraps to
        // 0.
        JumpTo(_pins[Math.Min(_pinIndex, _pins.Count - 1)].Id);
        _pinIndex = (_pinIndex + 1) % _pins.Count;
        ShowPin();
    }

    void Forward(IReadOnlyList<StoredMessage> messages)
    {
        // Nothing is forwarded when the dialog returns no destinations.
        var destinations = Dialogs.ForwardTo(Window.GetWindow(this), Chat);
        if (destinations.Count > 0) Chat.Forward(messages, destinations);
    }

    /// <summary>
    /// The result follows the order of _shown, not click order, and leaves out selected ids that
    /// are not currently shown.
    /// </summary>
    List<StoredMessage> Selected() =>
        _shown.Where(m => _selected.Contains(m.Id)).ToList();

    void StartSelecting(StoredMessage first)
    {
        // A null first message enters the mode with nothing selected and no anchor. Focus moves
        // keyboard focus to the page itself.
        _selecting = true;
        _selected.Clear();
        if (first != null) _selected.Add(first.Id);
        _anchor = first?.Id;
        Rebuild();
        Focus();
    }

    void StopSelecting()
    {
        // This guard skips a needless rebuild when the mode is already off.
        if (!_selecting) return;
        _selecting = false;
        _selected.Clear();
        _anchor = null;
        Rebuild();
        // After leaving the mode, keyboard focus goes back to the draft box.
        _draft.Focus();
    }

    void Toggle(string id)
    {
        // HashSet.Remove returns false when the id is absent, so this single line flips
        // membership.
        if (!_selected.Remove(id)) _selected.Add(id);
        _anchor = id;
        // The first toggle outside the mode enters it with a full rebuild and returns early,
        // because the rebuild redraws every row.
        if (!_selecting)
        {
            _selecting = true;
            Rebuild();
            Focus();
            return;
        }
        // Deselecting the last message leaves the mode.
        if (_selected.Count == 0) { StopSelecting(); return; }
        // Otherwise only this row is restyled (see MarkRow).
        MarkRow(id);
        UpdateBars();
    }

    // A run of messages shown as one row: the run selects together and
    // leaves together.
    void ToggleAll(IReadOnlyList<string> ids)
    {
        // If every id is already selected, the run is deselected; otherwise all of it is added, so
        // a partly selected run becomes fully selected.
        if (ids.All(_selected.Contains)) _selected.ExceptWith(ids);
        else _selected.UnionWith(ids);
        // ids must hold at least one id, or ids[^1] throws.
        _anchor = ids[^1];
        if (!_selecting)
        {
            _selecting = true;
            Rebuild();
            Focus();
            return;
        }
        if (_selected.Count == 0) { StopSelecting(); return; }
        // Only the row under the run's first id is re-marked.
        MarkRow(ids[0]);
        UpdateBars();
    }

    void SelectRange(string from, string to)
    {
        // Positions follow _shown. If either end is not shown, the method falls back to toggling
        // `to` alone.
        var ids = _shown.Select(m => m.Id).ToList();
        var a = ids.IndexOf(from);
        var b = ids.IndexOf(to);
        if (a < 0 || b < 0) { Toggle(to); return; }
        // The range is inclusive in either direction: from index 5 to index 2 adds 2, 3, 4 and 5.
        // It only adds and never clears earlier picks.
        for (var i = Math.Min(a, b); i <= Math.Max(a, b); i++) _selected.Add(ids[i]);
        _anchor = to;
        if (!_selecting)
        {
            _selecting = true;
            Rebuild();
            Focus();
            return;
        }
        // A range can touch many rows, so every rendered row is re-marked.
        foreach (var id in _rows.Keys) MarkRow(id);
        UpdateBars();
    }

    // A row's fill changes when its selection changes. No rebuild, because a
    // rebuild under a double click would destroy the very element receiving it.
    void MarkRow(string id)
    {
        // Ids with no rendered row are skipped.
        if (!_rows.TryGetValue(id, out var row)) return;
        var on = _selected.Contains(id);
        row.Background = on ? Ui.Brush("Selection") : Brushes.Transparent;
        // The checkbox is expected as the row's first child and is updated only when it is there.
        if (row.Children.Count > 0 && row.Children[0] is CheckBox box)
            box.IsChecked = on;
    }

    void DeleteSelected()
    {
        // The dialog receives the target's name and whether it is a group. The mode is left only
        // when the dialog returns true.
        var messages = Selected();
        if (messages.Count == 0) return;
        if (Dialogs.DeleteMessages(Window.GetWindow(this), messages, _target.Name,
            _target.GroupId != null, Chat))
            StopSelecting();
    }

    void ForwardSelected()
    {
        // Deleted messages, events and file messages whose content is not held locally (checked by
        // SHA-256) are left out.
        var messages = Selected().Where(m => !m.IsDeleted && !m.IsEvent &&
            (m.File == null || Chat.Content.HasFile(m.File.Sha256))).ToList();
        if (messages.Count == 0) return;
        var destinations = Dialogs.ForwardTo(Window.GetWindow(this), Chat);
        // A cancelled dialog keeps the selection as it was.
        if (destinations.Count == 0) return;
        Chat.Forward(messages, destinations);
        StopSelecting();
    }

    // On when any is off, like Telegram: the aim is a starred selection.
    void StarSelected()
    {
        var messages = Selected().Where(m => !m.IsDeleted && !m.IsEvent).ToList();
        if (messages.Count == 0) return;
        // With three messages of which two are starred, on is true and all three end up starred.
        // When all are starred, all are unstarred.
        var on = !messages.All(m => m.IsStarred);
        foreach (var m in messages) Chat.SetStarred(m, on);
        StopSelecting();
    }

    void CopySelected()
    {
        // Only plain text messages are copied, joined by newlines in shown order. File captions
        // are not included.
        var lines = Selected().Where(m => !m.IsDeleted && !m.IsEvent && m.File == null)
            .Select(m => m.Text).ToList();
        if (lines.Count == 0) return;
        Clipboard.SetText(string.Join("\n", lines));
        StopSelecting();
    }

    FrameworkElement MediaContent(
        StoredMessage m, FileAttachment file, string? stored, Brush ink,
        StackPanel corner)
    {
        // The tile's width also sets the caption width. The caption is kept at least 200 wide so
        // that a narrow tile does not squeeze it, and a tile without a caption gets the time drawn
        // on the picture.
        var (width, height) = TileSize(file, stored);
        var column = new StackPanel();
        var tile = MediaTile(m, file, stored, width, height, 16);
        column.Children.Add(tile);
        if (file.Caption is { } caption)
            column.Children.Add(CaptionWithMeta(caption, ink, Math.Max(width, 200), corner));
        else
            CornerOnPicture(tile, corner);
        return column;
    }

    // A media caption, where Telegram puts them: the text, with the time on its
    // last line when the line has room and on a line of its own when it does not.
    static FrameworkElement CaptionWithMeta(
        string caption, Brush ink, double maxWidth, StackPanel corner) => new TextWithMeta(
        new TextBox
        {
            Text = caption,
            Foreground = ink,
            FontSize = 14.5,
            TextWrapping = TextWrapping.Wrap,
            IsReadOnly = true,
            MaxWidth = maxWidth,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Cursor = Cursors.IBeam,
            HorizontalAlignment = HorizontalAlignment.Left,
        }, caption, corner) { Margin = new Thickness(8, 6, 8, 4) };

    // The time and checkmarks on the picture's own bottom edge, Telegram's media
    // style, so the picture keeps its full width: a dark strip where the time
    // sits, because the meta's own shadow alone is not legible over a bright photo.
    static void CornerOnPicture(Grid tile, StackPanel corner)
    {
        // An empty corner adds no shade. Otherwise the corner panel becomes the shade's child, so
        // it must not already have a parent.
        if (corner.Children.Count == 0) return;
        corner.HorizontalAlignment = HorizontalAlignment.Right;
        corner.VerticalAlignment = VerticalAlignment.Bottom;
        corner.Margin = new Thickness(0, 0, 10, 7);
        var layers = tile.Children;
        // The 90-degree gradient runs from fully transparent at the top to alpha 140 black at the
        // bottom of the 44-pixel strip. Hit testing is off so clicks reach the tile.
        var shade = new Border
        {
            Height = 44,
            VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false,
            Background = new LinearGradientBrush(
                MediaColor.FromArgb(0, 0, 0, 0), MediaColor.FromArgb(140, 0, 0, 0), 90),
            Child = corner,
        };
        layers.Add(shade);
    }

    // The album footprint: each picture keeps its own proportion, capped so
    // nothing gets huge or thin.
    static (double Width, double Height) TileSize(
        FileAttachment file, string? stored)
    {
        // Dimensions come from the media metadata first. For an image with none, the stored
        // picture is decoded at 640 only to read its pixel size.
        double? width = file.Media?.Width, height = file.Media?.Height;
        if (width == null && stored != null && file.IsImage)
            if (MediaPictures.Load(stored, 640) is { } picture)
            {
                width = picture.PixelWidth;
                height = picture.PixelHeight;
            }
        const double Cap = MaxTileWidth;
        // Missing or non-positive dimensions give fixed sizes: 300×170 for video, 260×200
        // otherwise.
        if (width is not > 0 || height is not > 0)
            return file.IsVideo ? (300, 170) : (260, 200);
        // The smaller of the two scales keeps both sides under their caps. The clamps then enforce
        // MinTileSide, which can bend the proportion: a 4000×1000 picture would come out very
        // short, so its height is raised to MinTileSide.
        var fit = Math.Min(Cap / width.Value, MaxTileHeight / height.Value);
        return (Math.Clamp(width.Value * fit, MinTileSide, Cap),
            Math.Clamp(height.Value * fit, MinTileSide, MaxTileHeight));
    }

    // Blurryish thumbnail under whatever state the file is in: downloading,
    // played, missing. Tapping plays it or asks for it. `more` is the album's
    // overflow: dimmed, with the remaining count instead of the chrome.
    Grid MediaTile(
        StoredMessage m, FileAttachment file, string? stored, double w, double h,
        double radius, int more = 0)
    {
        // The tinted background shows while no picture has loaded yet.
        var tile = new Grid
        {
            Width = w,
            Height = h,
            Background = new SolidColorBrush(MediaColor.FromArgb(0x30, 0x80, 0x88, 0xA0)),
            Cursor = Cursors.Hand,
        };
        // The clip rounds all four corners with the given radius.
        tile.Clip = new RectangleGeometry(new Rect(0, 0, w, h), radius, radius);
        var image = new Image { Stretch = Stretch.UniformToFill, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        tile.Children.Add(image);
        // Pictures are decoded at twice the tile's larger side, up to 1200: a 260×200 tile loads
        // at 520.
        var pixels = (int)Math.Min(1200, Math.Max(w, h) * 2);
        if (stored != null && file.IsImage)
        {
            image.Source = MediaPictures.Load(stored, pixels);
            // An animated GIF moves in place.
            if (file.Mime.Equals("image/gif", StringComparison.OrdinalIgnoreCase))
                MediaPictures.Animate(image, stored);
            // A stored image that fails to decode falls back to the metadata thumbnail, with the
            // file name chip on top.
            if (image.Source == null)
            {
                // A picture that cannot be decoded here: the poster keeps the
                // tile alive, the name says what it is.
                image.Source = MediaPictures.Thumb(file.Media);
                tile.Children.Add(Chip(file.Name, HorizontalAlignment.Left, VerticalAlignment.Bottom));
            }
        }
        else if (stored != null && file.IsVideo)
        {
            // The poster shows at once; ShowFirstFrame swaps in the real frame later if the file
            // can be opened.
            image.Source = MediaPictures.Thumb(file.Media);
            // The video itself is the picture, poster under it until it lands.
            if (Chat.OpenableFile(file) is { } playable)
                ShowFirstFrame(image, playable, pixels);
        }
        else
        {
            // A file not yet stored shows a blurred thumbnail. With no thumbnail at all, a white
            // icon fills the tile instead.
            image.Source = MediaPictures.Thumb(file.Media);
            image.Effect = new BlurEffect { Radius = 14 };
            if (image.Source == null)
                tile.Children.Add(Ui.Icon(file.IsVideo ? "\uE714" : "\uEB9F", 30, Brushes.White));
        }
        // Video carries its play arrow and length on the picture itself, Telegram's
        // way, instead of a strip under it. Without a known length it just says Video.
        if (file.IsVideo && stored != null && more == 0)
            tile.Children.Add(new Border
            {
                Width = 48,
                Height = 48,
                CornerRadius = new CornerRadius(24),
                Background = new SolidColorBrush(MediaColor.FromArgb(0x8C, 0, 0, 0)),
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "\uE768",
                    FontFamily = Icons.Font,
                    FontSize = 18,
                    Foreground = Brushes.White,
                    Margin = new Thickness(3, 0, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            });
        // The length chip appears even before the video is stored, but the play circle only once
        // it is. Overflow tiles get neither.
        if (file.IsVideo && more == 0)
            tile.Children.Add(Chip(
                "🎥 " + (file.Media?.VideoDuration is { } vd
                    ? VoiceNotes.Clock(vd) : "Video"),
                HorizontalAlignment.Left, VerticalAlignment.Bottom));

        // Progress is nullable, and `is < 1` is false for null. If the file is stored, the block
        // runs only while progress is below 1.
        var progress = Chat.Progress(m);
        if (stored == null || progress is < 1)
        {
            // A known progress of 0.42 reads "42%". Otherwise the waiting note is used, and
            // failing that the file size when the file is not stored.
            var note = progress is { } p ? $"{p * 100:0}%"
                : Chat.WaitingNote(m, _target.Name) ?? (stored == null ? Format.Size(file.Size) : null);
            if (note != null && more == 0)
                tile.Children.Add(new Border
                {
                    Background = new SolidColorBrush(MediaColor.FromArgb(0x99, 0, 0, 0)),
                    CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(12, 6, 12, 6),
                    IsHitTestVisible = false,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Children =
                        {
                            new TextBlock
                            {
                                // The icon differs depending on whether the file is stored.
                                Text = stored == null ? "\uE896" : "\uE74A",
                                FontFamily = Icons.Font,
                                FontSize = 13,
                                Foreground = Brushes.White,
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(0, 0, 8, 0),
                            },
                            new TextBlock
                            {
                                Text = note,
                                Foreground = Brushes.White,
                                FontSize = 12,
                                VerticalAlignment = VerticalAlignment.Center,
                                MaxWidth = w - 60,
                                TextTrimming = TextTrimming.CharacterEllipsis,
                            },
                        },
                    },
                });
            // A thin white bar along the bottom edge shows the same fraction as the note.
            if (progress is < 1)
                tile.Children.Add(new ProgressBar
                {
                    Value = (double)progress,
                    Maximum = 1,
                    Height = 4,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(10, 0, 10, 8),
                    Foreground = Brushes.White,
                    Background = new SolidColorBrush(MediaColor.FromArgb(0x55, 0, 0, 0)),
                    BorderThickness = new Thickness(0),
                });
        }
        // An overflow tile is dimmed and shows the count of remaining items, such as "+3".
        if (more > 0)
        {
            tile.Children.Add(new Border
            {
                Background = new SolidColorBrush(MediaColor.FromArgb(0x80, 0, 0, 0)),
                IsHitTestVisible = false,
                Child = new TextBlock
                {
                    Text = $"+{more}",
                    Foreground = Brushes.White,
                    FontSize = 30,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            });
        }

        // The accessible name is "Photo" or "Video", followed by the caption when there is one.
        var noun = file.IsVideo ? "Video" : "Photo";
        AutomationProperties.SetName(tile,
            file.Caption is { } altCaption ? noun + ": " + altCaption : noun);
        // An incoming file that is not here yet gets a retry hint; every other tile names its
        // action.
        tile.ToolTip = stored == null && !m.IsOutgoing ? "Not here yet. Click to try again now"
            : file.IsVideo ? "Play video" : "View photo";
        // Delayed, because the second click of a double click would otherwise
        // bring the viewer up twice.
        DelayedTap(tile, tile, m, () =>
        {
            // An incoming file that is missing is retried first; the viewer opens in either case.
            if (stored == null && !m.IsOutgoing) Chat.RetryWaitingFile(m);
            OpenViewer(m);
        });
        // The context menu is built from the same message, file and stored path.
        tile.ContextMenu = Menu(m, file, stored);
        return tile;
    }

    // The video's first frame replaces the poster once it is ready.
    static async void ShowFirstFrame(Image image, string path, int width)
    {
        // The frame is asked for at least 240 wide. A null result leaves the poster in place.
        var frame = await VideoFrames.FirstFrameAsync(path, Math.Max(240, width));
        if (frame != null) image.Source = frame;
    }

    /// <summary>
    /// Chips ignore hit testing so taps reach the tile, and their text is trimmed at 200 wide.
    /// </summary>
    static Border Chip(string text, HorizontalAlignment h, VerticalAlignment v) => new()
    {
        Background = new SolidColorBrush(MediaColor.FromArgb(0x8C, 0, 0, 0)),
        CornerRadius = new CornerRadius(9),
        Padding = new Thickness(7, 2, 7, 3),
        Margin = new Thickness(8),
        IsHitTestVisible = false,
        HorizontalAlignment = h,
        VerticalAlignment = v,
        Child = new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 200 },
    };
}
