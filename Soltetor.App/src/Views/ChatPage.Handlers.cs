/*
 * Builds album bubbles for grouped pictures and handles the chat page's input events. Pasting,
 * dropping and picking files all go through SendPicked, which sends non-visual files at once and
 * opens a preview for visual ones. SendReviewedAsync then prepares and sends each chosen item.
 * Keyboard, search, pin, composer and timer handlers forward to page methods in the other parts of
 * the class, reading shared state such as _target, _draft, _editing, _selecting, _searching and
 * _recorder. The click timer uses _clicks to tell single clicks from double clicks before it
 * toggles the detail line or runs a pending open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Clipboard = System.Windows.Clipboard;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Soltetor.Core;
using Soltetor.Core.Chat;
using Soltetor.Core.Identity;
using Soltetor.Core.Internet;

namespace Soltetor.App.Views;

// The chat bubbles and their support code: messages, albums, hover detail, reactions,
// pins, search, drag-drop and file dialogs, the composer, and the viewer.
public sealed partial class ChatPage : Grid
{
    /// <summary>One album bubble: its pictures in a grid, the caption and time below.</summary>
    private FrameworkElement AlbumBubble(IReadOnlyList<StoredMessage> items, string? group, bool showsTime)
    {
        // items must hold at least one message; the first one sets the direction, the author label
        // and the message the bubble's click and detail line refer to.
        var first = items[0];
        var outgoing = first.IsOutgoing;
        var ink = outgoing ? Brushes.White : Ui.Brush("Ink");

        var column = new StackPanel();

        // An author name is shown only in a group chat, only for incoming albums, and only when
        // the first item has an author.
        if (group != null && !outgoing && first.Author != null)
            column.Children.Add(new TextBlock
            {
                Text = Chat.MemberName(first.Author, group), FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush("Deep"), Margin = new Thickness(10, 2, 0, 4)
            });


        // 2: side by side. 3: the first across both columns, two below. 4: two by two.
        var (tiles, restRows) = MediaRules.GridTiles(items.Count);
        var board = new Grid();
        // Column 0 holds a cell plus the gap, and left-aligned tiles leave that gap on their
        // right. A wide tile spanning both columns is therefore AlbumCell + AlbumGap + AlbumCell,
        // exactly the board's full width.
        const double firstColumn = AlbumCell + AlbumGap, secondColumn = AlbumCell;
        const double wideTile = AlbumCell + AlbumGap + AlbumCell;
        // Two tiles are 200 high side by side, three put a wide tile over two cells, and any other
        // count uses the two-by-two layout.
        var layout = tiles switch
        {
            2 => new[] { (row: 0, column: 0, span: 1, width: AlbumCell, height: 200.0)
               , (row: 0, column: 1, span: 1, width: AlbumCell, height: 200.0) },
            3 => new[] { (row: 0, column: 0, span: 2, width: wideTile, height: AlbumCell)
               , (row: 1, column: 0, span: 1, width: AlbumCell, height: AlbumCell),
                        (row: 1, column: 1, span: 1, width: AlbumCell, height: AlbumCell) },
            _ => new[] { (row: 0, column: 0, span: 1, width: AlbumCell, height: AlbumCell)
               , (row: 0, column: 1, span: 1, width: AlbumCell, height: AlbumCell),
                        (row: 1, column: 0, span: 1, width: AlbumCell, height: AlbumCell),
                        (row: 1, column: 1, span: 1, width: AlbumCell, height: AlbumCell) }
        };
        board.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(firstColumn) });
        board.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(secondColumn) });

        Grid? last = null;
        for (var i = 0; i < tiles; i++)
        {
            var message = items[i];
            var (row, tileColumn, span, width, height) = layout[i];
            // Rows are added only as a tile needs them, so a two-tile album has one row and a
            // three- or four-tile album has two.
            while (board.RowDefinitions.Count <= row)
                board.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Every album item is taken to carry a file; its hash is the key used to look up the
            // stored content.
            var attached = message.File!;
            var tile = MediaTile(message, attached, Chat.Content.File(attached.Sha256), width, height, 12,
                i == tiles - 1 ? restRows : 0);
            // Tiles in the second row get a top margin of AlbumGap, so vertical spacing matches
            // the horizontal gap.
            tile.Margin = new Thickness(0, row > 0 ? AlbumGap : 0, 0, 0);
            tile.HorizontalAlignment = HorizontalAlignment.Left; // keep at the shape's own width
            Grid.SetRow(tile, row);
            Grid.SetColumn(tile, tileColumn);
            Grid.SetColumnSpan(tile, span);
            board.Children.Add(tile);
            // The last tile is kept so that, without a caption, the time can be drawn on its
            // corner.
            last = tile;
        }
        column.Children.Add(board);

        // A caption sits over the pictures it belongs to, the time tucked in the corner beside it.
        var captionText = items.Select(m => m.File?.Caption).FirstOrDefault(c => c != null);
        var starred = items.Any(m => m.IsStarred);
        // The time shown is the last item's. For outgoing albums the state is the minimum across
        // all items, so the album shows its least advanced item. The text is ink-coloured beside a
        // caption and white over a picture.
        var meta = MetaRow(starred, null, showsTime, items[^1].Timestamp,
            outgoing ? items.Min(m => m.State) : null, captionText != null ? ink : Brushes.White);
        if (captionText != null)
            column.Children.Add(CaptionWithMeta(captionText, ink, wideTile, meta));
        else
            CornerOnPicture(last, meta); // the time sits on the bottom tile's own corner

        // Outgoing bubbles sit on the right with an 80 margin on the left and a small bottom-right
        // corner; incoming ones mirror this and get an edge line.
        var bubble = new Border
        {
            Background = outgoing ? Ui.Brush("Bubble") : Ui.Brush("Incoming"),
            BorderBrush = outgoing ? null : Ui.Brush("IncomingEdge"),
            BorderThickness = new Thickness(outgoing ? 0 : 1),
            CornerRadius = outgoing ? new CornerRadius(16, 16, 6, 16) : new CornerRadius(16, 16, 16, 6),
            Padding = new Thickness(4),
            HorizontalAlignment = outgoing ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Margin = new Thickness(outgoing ? 80 : 0, 3, outgoing ? 0 : 80, 3),
            Child = column
        };
        // A double click opens the first picture, a single click shows the time of the group.
        ClickOnBubble(bubble, first);

        var wrapper = new StackPanel { HorizontalAlignment = outgoing ? HorizontalAlignment.Right : HorizontalAlignment.Left };
        wrapper.Children.Add(bubble);
        // Each item that has at least one reaction gets its own pill row under the bubble.
        foreach (var m in items.Where(m => _reactions.TryGetValue(m.Id, out var list) && list.Count > 0))
            wrapper.Children.Add(ReactionPills(m, _reactions[m.Id])); // a reaction to any of the pictures
        // The detail line is keyed by the first item's id but its text is built from all items.
        wrapper.Children.Add(DetailLine(first.Id, outgoing, DetailText(items)));
        return wrapper;
    }

    // The picture viewer, opened on a picture with everything else that has one in the chat.
    private void OpenViewer(StoredMessage m)
    {
        // The viewer's list holds every shown message with a visual file that is neither deleted
        // nor an event, so the viewer can step through the whole chat.
        var pictures = _shown.Where(x => !x.IsDeleted && !x.IsEvent && x.File is { IsVisual: true }).ToList();
        var start = pictures.FindIndex(x => x.Id == m.Id);
        // A message that isn't in that list opens nothing.
        if (start < 0) return;
        var viewer = new MediaViewer(Window.GetWindow(this)!, Chat, pictures, start,
            new MediaViewer.Actions(
                x => AuthorName(x.IsOutgoing ? Chat.MyId?.Raw ?? "" : x.Author ?? x.PeerId),
                x => StartReply(x),
                x => JumpTo(x.Id),
                Chat.CanSend(_target), _target.Name, _target.GroupId != null));
        viewer.Show();
    }

    private void SendPicked(IEnumerable<string> paths, IReadOnlyCollection<string>? temporary = null)
    {
        // Nothing is sent, not even non-visual files, when the current target can't receive.
        if (!Chat.CanSend(_target)) return;
        // Paths that no longer exist on disk are dropped without notice.
        var existing = paths.Where(File.Exists).ToList();

        // Visual ones open in the preview window, the rest are sent at once.
        var visual = existing.Where(f => MediaInfo.IsVisual(MimeTypes.Of(f))).ToList();
        // Non-visual files are sent one by one right away, before any preview opens.
        foreach (var file in existing.Except(visual)) Chat.SendFile(file, _target);
        if (visual.Count == 0) return;

        // Get a connection ready while the operator chooses how to send, so the first item is quick too.
        Chat.WarmUp(_target, WarmUp.Reason.Picker);
        var preview = new MediaSendWindow(Window.GetWindow(this)!, visual, _target.Name);
        // ShowDialog blocks until the preview closes; Outcome stays null when the operator
        // cancels.
        preview.ShowDialog();
        // Sending runs without being awaited so the composer regains focus at once; no temporary
        // list means nothing extra to clean up.
        if (preview.Outcome is { } outcome) _ = SendReviewedAsync(outcome, temporary ?? Array.Empty<string>());
        _draft.Focus();
    }

    /// <summary>Prepares and sends the chosen pictures by the chosen quality. Files to clean up go
    /// with the last one sent.</summary>
    private async Task SendReviewedAsync(MediaSendWindow.Result outcome, IReadOnlyCollection<string> temporary)
    {
        // The target is captured first, so items still go to this chat if the page switches
        // conversation during the awaits.
        var target = _target;
        // Albums are planned once for all items, and albums[i] belongs to item i by position, even
        // when an earlier item is skipped.
        var albums = Chat.PlanAlbums(outcome.Items.Select(i => MimeTypes.Of(i.Path)).ToList());
        // The busy cursor is reset in finally, so a failed send never leaves it stuck.
        System.Windows.Input.Mouse.OverrideCursor = Cursors.AppStarting;
        try
        {
            for (var i = 0; i < outcome.Items.Count; i++)
            {
                var item = outcome.Items[i];
                ChatService.Trace($"prepare #{i + 1} start");
                PreparedMedia prepared;
                try
                {
                    prepared = await MediaPrep.PrepareAsync(item.Path, item.Caption, outcome.Hd);
                }
                catch (Exception error)
                {
                    // A file might be unreadable at this moment: skip it, send the others.
                    Log.Error("Chat", "Couldn't get a photo or video ready", error);
                    continue;
                }
                ChatService.Trace($"prepare #{i + 1} done {new FileInfo(prepared.Path).Length / 1024} KB");
                // Each item carries its own prepared copy when that copy is temporary; the
                // caller's temporary files go only with the last item. With three items, the
                // third's list is its temporary copy (if any) followed by the caller's files.
                var last = i == outcome.Items.Count - 1;
                Chat.SendMediaItem(
                    new ChatService.MediaItem(prepared.Path, prepared.Name, prepared.Mime, prepared.Media),
                    albums[i], target, [.. prepared.IsTemporary ? new[] { prepared.Path } : [], .. last ? temporary : []]);
            }
        }
        finally { System.Windows.Input.Mouse.OverrideCursor = null; }
    }

    /// <summary>Ctrl+V: a picture in the clipboard goes out as a picture, files (a screenshot is saved
    /// to one) go out as files. Handled here rather than left to the text box, which would paste the
    /// file's path or nothing at all.</summary>
    private void OnPaste(object sender, ExecutedRoutedEventArgs e)
    {
        // Only Paste is handled here; other commands routed to this handler pass through
        // untouched.
        if (!ReferenceEquals(e.Command, ApplicationCommands.Paste)) return;
        try
        {
            if (Clipboard.ContainsFileDropList())
            {
                var files = Clipboard.GetFileDropList().Cast<string>().Where(File.Exists).ToList();
                // Returning before Handled is set leaves the paste to the default behaviour.
                if (files.Count == 0) return; // folders have no place in a chat
                e.Handled = true;

                // Pasting may carry more than pictures: ask before sending files that aren't.
                if (files.Any(f => !MediaInfo.IsVisual(MimeTypes.Of(f))))
                {
                    var noun = files.Count == 1 ? Path.GetFileName(files[0]) : $"{files.Count} files";
                    if (!Dialogs.Confirm(Window.GetWindow(this)!, "Send " + noun + "?",
                            $"The pasted {(files.Count == 1 ? "file goes" : "files go")} to {_target.Name} as {(files.Count == 1 ? "a message" : "messages")}.",
                            "Send"))
                        return;
                }
                SendPicked(files);
                return;
            }
            // An image is taken only when the clipboard holds no text, so copied text that also
            // carries an image still pastes as text.
            if (Clipboard.ContainsImage() && !Clipboard.ContainsText())
            {
                var image = Clipboard.GetImage();
                var picture = image == null ? null : MediaPrep.SavePasted(image);
                if (picture != null)
                {
                    e.Handled = true;
                    // The saved copy is passed both as the file to send and as a temporary, so it
                    // is deleted once sent.
                    SendPicked(new[] { picture }, new[] { picture }); // the copy is ours to delete
                }
            }
        }
        catch (Exception error) { Log.Error("Chat", "Couldn't paste", error); }
    }

    /// <summary>
    /// Read once when the type is first used, in milliseconds from the system setting.
    /// </summary>
    private static readonly int DoubleClickMs = System.Windows.Forms.SystemInformation.DoubleClickTime;

    /// <summary>A slightly larger emoji list.</summary>
    private static readonly string[] MoreEmoji =
    [
        "😀", "😁", "😊", "😍", "🤩", "😘", "😎", "🤔", "😅", "🤣", "😭", "😡",
        "😱", "🥳", "😴", "🙄", "👏", "🙌", "👌", "✌️", "🤝", "💪", "👀", "🔥",
        "🎉", "✅", "❌", "💯", "⭐", "💔", "🤗", "🙈"
    ];

    private void HeaderInfo(object a, RoutedEventArgs b)
        => ShowInfo();

    private void PinNext(object a, MouseButtonEventArgs b)
        => NextPin();

    private void PinDismiss(object a, RoutedEventArgs b)
    {
        // The index is checked against the pin count, and unpinning needs send rights to the
        // target.
        if (_pinIndex < _pins.Count && Chat.CanSend(_target)) Chat.SetPinned(_pins[_pinIndex], false);
    }

    private void SearchTextChanged(object a, TextChangedEventArgs b)
        => UpdateSearch(true, true);

    private void SearchKeys(object a, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter steps by -1 and Shift+Enter by +1, the same step SearchNextClick uses.
            StepSearch((Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 1 : -1);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape) { CloseSearch(); e.Handled = true; }
    }

    private void SearchNextClick() => StepSearch(1);

    private void SearchPrevClick() => StepSearch(-1);

    private void DraftTextChanged(object a, TextChangedEventArgs b)
    {
        // Clearing the draft sends no typing signal; a link preview is prepared only while not
        // editing.
        if (_draft.Text.Length == 0) return;
        Chat.UserIsTyping(_target);
        if (_editing == null) Chat.PrepareLinkPreview(_draft.Text);
    }

    private void DraftKeys(object a, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Shift+Enter inserts the newline by hand at the caret. Setting Text moves the caret, so
        // it is put back one past the inserted character.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
        {
            var caret = _draft.CaretIndex;
            _draft.Text = _draft.Text.Insert(caret, "\n");
            _draft.CaretIndex = caret + 1;
        }
        else Send();
        e.Handled = true;
    }

    private void SendMenuClick()
    {
        // While a voice note records, the send button finishes the recording instead of sending
        // text.
        if (_recorder != null) FinishRecording();
        else Send();
    }

    private void RecordingClockTick(object a, EventArgs b)
    {
        if (_recorder != null)
            _recordingTime.Text = VoiceNotes.Clock((long)_recorder.Elapsed.TotalMilliseconds);
    }

    private void ComposerTextChanged(object a, TextChangedEventArgs b)
        => UpdateComposerButtons();

    private void UnblockClick()
    {
        if (_target.PeerId is { } id) Chat.Unblock(id);
    }

    private void BuzzToastTick(object a, EventArgs b)
    {
        _buzzToastTimer.Stop();
        _buzzToast.Visibility = Visibility.Collapsed;
    }

    private void RootDragEnter(object a, System.Windows.DragEventArgs e)
    {
        // The hint and warm-up appear only for file drops into a chat the operator can send to.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop) || !Chat.CanSend(_target)) return;
        _dropHint.Visibility = Visibility.Visible;
        Chat.WarmUp(_target, WarmUp.Reason.Drop);
    }

    private void RootDragLeave(object a, System.Windows.DragEventArgs b)
        => _dropHint.Visibility = Visibility.Collapsed;

    private void RootDrop(object a, System.Windows.DragEventArgs e)
    {
        _dropHint.Visibility = Visibility.Collapsed;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] dropped || !Chat.CanSend(_target)) return;
        // Folders raise a notice, but the plain files in the same drop are still sent.
        if (dropped.Any(Directory.Exists)) _shell.ShowNotice(
            "Folders can't be sent in a chat. Drop the files inside it, or share the folder from Shared.");
        var files = dropped.Where(File.Exists).ToList();
        if (files.Count > 0) SendPicked(files);
    }

    private void ChatKeys(object a, KeyEventArgs e)
    {
        // Ctrl+F needs Control alone. Escape closes search first, then selection mode, then a
        // pending reply or edit.
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            StartSearch();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && _searching)
        {
            CloseSearch();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            if (_selecting) { StopSelecting(); e.Handled = true; }
            else if (_replyTo != null || _editing != null) { CancelReply(); e.Handled = true; }
        }
        else if (_selecting)
        {
            // Delete and Ctrl+C act on messages only while selection mode is on.
            if (e.Key == Key.Delete)
            {
                DeleteSelected();
                e.Handled = true;
            }
            else if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                CopySelected();
                e.Handled = true;
            }
        }
    }

    private void DetailTimerTick(object a, EventArgs b) => HideDetail();

    private void ClickTimerTick(object a, EventArgs b)
    {
        _clickTimer.Stop();
        // Settle returns null while a second press may still come, leaving that press to open the
        // item.
        var clickedId = _clicks.Settle(Environment.TickCount64);
        if (clickedId == null) return; // a double click in flight: the second press opens it
        // A pending open for the same message runs instead of the detail toggle and is cleared so
        // it runs once.
        if (_pendingOpen is (var id, var open) && id == clickedId) { _pendingOpen = null; open(); return; }
        ToggleDetail(clickedId);
    }

    private void AttachClick(object a, RoutedEventArgs b)
    {
        _draft.Focus();
    }

    private void AttachMedia()
        => PickFiles(true);

    private void AttachFile()
        => PickFiles(false);

    public sealed record Composer(string? Conversation, string Text, int Caret, StoredMessage? ReplyTo, StoredMessage? Editing);
}
