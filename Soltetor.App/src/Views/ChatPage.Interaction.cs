/*
 * Handles how the user works with messages on the chat page: the composer's reply and edit state,
 * the timed detail line under a message, reaction pills and pickers, link-preview and quote
 * blocks, the per-message context menu, and scrolling to a message with a brief highlight. The
 * composer methods share _draft, _replyTo, _editing and the quote bar, and StartReply,
 * StartEditing and CancelReply keep only one of _replyTo and _editing set. Click handlers on
 * pills, cards and quotes do nothing while _selecting is true. JumpTo depends on _rows holding the
 * built rows, and widens the list with _showAll when the target row isn't built.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Soltetor.Core.Chat;
using Soltetor.Core.Session;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using Grid = System.Windows.Controls.Grid;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ListBox = System.Windows.Controls.ListBox;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace Soltetor.App.Views;

public sealed partial class ChatPage : Grid
{
    /// <summary>What is typed here, with the message replied to or edited.</summary>
    public Composer ComposerState() => new(Conversation, _draft.Text, _draft.CaretIndex, _replyTo, _editing);

    public void RestoreComposer(Composer composer)
    {
        // Editing wins over ReplyTo, and either is applied before the text is restored, because
        // StartEditing fills the draft with the message's text and the saved text must overwrite
        // it.
        if (composer.Editing is { } edits) StartEditing(edits)
            ; else if (composer.ReplyTo is { } reply) StartReply(reply);
        _draft.Text = composer.Text;
        // The saved caret may be past the end of the text, so it is clamped: a caret of 10 on a
        // four-character draft becomes 4.
        _draft.CaretIndex = Math.Min(composer.Caret, _draft.Text.Length);
        UpdateComposerButtons();
    }

    /// <summary>The sent/delivered detail, as shown under the chosen message.</summary>
    private string DetailText(IReadOnlyList<StoredMessage> items)
    {
        // The last item is treated as the newest, so the list must hold at least one item; an
        // empty list throws.
        var latest = items[^1];
        // Incoming messages show only their time, with no delivery detail.
        if (!latest.IsOutgoing) return Format.Time(latest.Timestamp);
        var parts = new List<string> { $"Sent {Format.Time(latest.Timestamp)}" };
        // A deleted outgoing message stops at the sent time and shows no delivery state.
        if (latest.IsDeleted) return parts[0];
        if (_target.GroupId is { } g)
        {
            // Receipts from all items are grouped by member, and each member keeps the smallest
            // state value among its receipts.
            var byMember = items.SelectMany(Chat.Receipts).GroupBy(r => r.Member)
                .ToDictionary(x => x.Key, x => x.Min(r => r.State));
            // Group detail text is built elsewhere from each member's state and the pending and
            // given-up name lists.
            return Soltetor.Core.Chat.GroupTicks.Detail(
                byMember.Values.ToList(), Format.Time(latest.Timestamp),
                PendingNames(g, byMember, MessageState.Pending),
                PendingNames(g, byMember, MessageState.GivenUp));
        }
        // In a one-to-one chat the smallest state across all items decides the text, so a single
        // item can pull the whole line down. For Read the line becomes "Sent <time> · Delivered ·
        // Read".
        switch (items.Min(x => x.State))
        {
            case MessageState.Read: parts.Add("Delivered"); parts.Add("Read"); break;
            case MessageState.Delivered: parts.Add("Delivered"); break;
            // The note from Chat takes priority when it has one; the fixed text is used only when
            // it returns null.
            case MessageState.OnServer: parts.Add(Chat.UndeliveredNote(latest, _target.Name) ?? "On Soltetor's server"); break;
            default: parts.Add(Chat.UndeliveredNote(latest, _target.Name) ?? "Not delivered yet"); break;
        }
        return string.Join(" · ", parts);
    }

    /// <summary>The members whose receipt is in the given state, in the group's member order.</summary>
    private List<string> PendingNames(string g, IReadOnlyDictionary<string, MessageState> byMember, MessageState state)
    {
        // The order comes from the latest state of the group's chain; if the group is unknown the
        // list is empty.
        var order = Chat.Groups.TryGetValue(g, out var chain) ? chain.Latest.Members.Select(x => x.Id).ToList() : [];
        // Members missing from the order sort last at int.MaxValue. Because OrderBy is stable,
        // they keep their dictionary order, and so does every member when the order list is empty.
        return [.. Chat.KnownMemberNames(
            byMember.Where(x => x.Value == state).Select(x => x.Key)
                .OrderBy(member => { var at = order.IndexOf(member); return at < 0 ? int.MaxValue : at; }), g)];
    }

    /// <summary>The count of those who haven't received this, as this device was last told.</summary>
    private string? UndeliveredNote(StoredMessage m) => _target.GroupId is { }
        ? _groupNotes is null ? Chat.GroupUndeliveredNote(m) : _groupNotes.GetValueOrDefault(m.Id)
        : Chat.UndeliveredNote(m, _target.Name);

    /// <summary>
    /// Only one detail line is visible at a time, and clicking the message whose detail is already
    /// shown hides it.
    /// </summary>
    private void ToggleDetail(string id)
    {
        // This must be read before HideDetail, which clears _detailShown.
        var hide = _detailShown == id;
        HideDetail();
        if (hide) return;
        _detailShown = id;
        // When no detail element exists for the id, the id is still recorded and the timer still
        // starts.
        if (_details.TryGetValue(id, out var detail)) detail.Visibility = Visibility.Visible;
        _detailTimer.Start();
    }

    private void HideDetail()
    {
        // The timer is stopped first, so a hide that was already scheduled can't act on the next
        // detail shown.
        _detailTimer.Stop();
        if (_detailShown is { } id && _details.TryGetValue(id, out var detail))
            detail.Visibility = Visibility.Collapsed;
        _detailShown = null;
    }

    /// One pill per emoji used on it, with the count when more than one. Your own
    /// reaction is marked and taken back by a click on it.
    private FrameworkElement ReactionPills(StoredMessage m, List<StoredReaction> reactions)
    {
        // If the user's own id isn't known yet, me is null and no pill is marked as yours unless a
        // reactor is also null.
        var me = Chat.MyId?.Raw;
        var row = new WrapPanel
        {
            Margin = new Thickness(m.IsOutgoing ? 0 : 10, -6, m.IsOutgoing ? 10 : 0, 4),
            HorizontalAlignment = m.IsOutgoing ? HorizontalAlignment.Right : HorizontalAlignment.Left,
        };
        // GroupBy keeps the order in which each emoji first appears, so pills follow the reaction
        // list's order.
        foreach (var group in reactions.GroupBy(r => r.Emoji))
        {
            var yours = group.Any(r => r.Reactor == me);
            var pill = new Border
            {
                Background = yours ? Ui.Brush("Selection") : Ui.Brush("Tile"),
                BorderBrush = yours ? Ui.Brush("Deep") : Ui.Brush("Separator"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(11),
                Padding = new Thickness(7, 1, 7, 2),
                Margin = new Thickness(0, 0, 4, 0),
                Cursor = Cursors.Hand,
                Child = new TextBlock { Text = group.Count() > 1 ? $"{group.Key} {group.Count()}" : group.Key, FontSize = 13 },
                ToolTip = string.Join("\n", group.Select(r => AuthorName(r.Reactor) + " " + r.Emoji))
                    + (yours ? "\nClick to take yours back" : ""),
            };
            AutomationProperties.SetName(pill, $"{group.Key}, {group.Count()}");
            // The key is copied into a local so the handler keeps this pill's emoji.
            var emoji = group.Key;
            pill.MouseLeftButtonUp += (_, e) =>
            {
                // The handler doesn't check whether the pill is yours; it passes the emoji to
                // Chat.React, which decides.
                if (_selecting || !Chat.CanSend(_target)) return;
                Chat.React(m, emoji);
                // Marking the event handled stops the click from reaching the message row
                // underneath.
                e.Handled = true;
            };
            row.Children.Add(pill);
        }
        return row;
    }

    /// The quick picks; the one already reacted with is marked, and picking it again
    /// takes it back.
    private StackPanel QuickReactions(StoredMessage m, Action close)
    {
        // The current reaction decides which quick pick gets the selection background and the
        // "Take back" tooltip.
        var mine = Chat.MyReaction(m);
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (var emoji in SessionMessage.Reaction.QuickPicks)
        {
            var react = new Button
            {
                Content = new TextBlock { Text = emoji, FontSize = 18 },
                Style = Ui.Res<Style>("PlainButton"), Padding = new Thickness(5, 2, 5, 2),
                Background = emoji == mine ? Ui.Brush("Selection") : System.Windows.Media.Brushes.Transparent,
                ToolTip = emoji == mine ? "Take back" : "React " + emoji,
            };
            AutomationProperties.SetName(react, "React " + emoji);
            // The menu closes before the reaction is sent.
            react.Click += (_, _) => { close(); Chat.React(m, emoji); };
            row.Children.Add(react);
        }
        return row;
    }

    /// The rest of the emoji, eight to a row.
    private WrapPanel MoreReactions(StoredMessage m, Action close)
    {
        // With 32-wide buttons, 272 fits eight per row: eight take 256 and a ninth would need 288.
        var row = new WrapPanel { Width = 272 };
        foreach (var emoji in MoreEmoji)
        {
            var react = new Button
            {
                Content = new TextBlock { Text = emoji, FontSize = 17 },
                Style = Ui.Res<Style>("PlainButton"), Width = 32, Padding = new Thickness(2),
            };
            AutomationProperties.SetName(react, "React " + emoji);
            react.Click += (_, _) => { close(); Chat.React(m, emoji); };
            row.Children.Add(react);
        }
        return row;
    }

    /// The preview of a link in the message: a picture, a headline, a summary and where
    /// it goes; clicking it opens the link.
    private FrameworkElement PreviewCard(LinkPreview preview, bool filled)
    {
        var row = new DockPanel { MaxWidth = 420 };
        // The thumbnail is optional; without an image the text column takes the full width.
        var image = Controls.Thumbnails.Load(preview.Image);
        if (image is not null)
        {
            var thumb = new Border
            {
                Width = 56, Height = 56, CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 10, 0), ClipToBounds = true,
                Background = new System.Windows.Media.ImageBrush(image) { Stretch = System.Windows.Media.Stretch.UniformToFill },
            };
            // The thumbnail is docked left and the text panel is added last, so the text fills the
            // remaining space of the DockPanel.
            DockPanel.SetDock(thumb, Dock.Left);
            row.Children.Add(thumb);
        }
        var words = new StackPanel();
        var ink = filled ? Ui.Brush("BubbleText") : Ui.Brush("Ink");
        // An empty title or summary adds no line, but the host line below is always added.
        if (preview.Title.Length > 0)
            words.Children.Add(new TextBlock { Text = preview.Title, FontWeight = FontWeights.SemiBold,
                FontSize = 13, Foreground = ink, TextWrapping = TextWrapping.Wrap, MaxHeight = 36, TextTrimming = TextTrimming.CharacterEllipsis });
        if (preview.Summary.Length > 0)
            words.Children.Add(new TextBlock { Text = preview.Summary, FontSize = 12,
                Foreground = ink, Opacity = .8, TextWrapping = TextWrapping.Wrap, MaxHeight = 34, TextTrimming = TextTrimming.CharacterEllipsis });
        words.Children.Add(new TextBlock { Text = preview.Host, FontSize = 11,
            Foreground = ink, Opacity = .65 });
        row.Children.Add(words);
        var card = new Border
        {
            Background = filled ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(51, 255, 255, 255)) : Ui.Brush("Tile"),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 6), Cursor = Cursors.Hand,
            ToolTip = preview.Url, Child = row,
        };
        AutomationProperties.SetName(card, "Link: " + preview.Title + " " + preview.Host);
        card.MouseLeftButtonUp += (_, e) =>
        {
            if (_selecting) return;
            // Only absolute http and https links are opened; other schemes are ignored, and a
            // failure to start the shell is swallowed.
            if (Uri.TryCreate(preview.Url, UriKind.Absolute, out var link)
                && (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps))
                try { Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true }); } catch { }
            // The click is marked handled even when nothing opened, so it doesn't reach the row.
            e.Handled = true;
        };
        return card;
    }

    /// <summary>The quoted message above a reply; clicking it scrolls to the message quoted.</summary>
    private FrameworkElement QuoteBlock(Quote quote, bool filled)
    {
        var inner = new StackPanel();
        inner.Children.Add(new TextBlock { Text = AuthorName(quote.Author), FontSize = 12.5,
            FontWeight = FontWeights.SemiBold, Foreground = filled ? Ui.Brush("BubbleText") : Ui.Brush("Ink") });
        inner.Children.Add(new TextBlock { Text = quote.Text, FontSize = 12.5, Foreground = filled ? Ui.Brush("BubbleText") : Ui.Brush("Secondary"),
            Opacity = filled ? .85 : 1, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 36, MaxWidth = 420 });
        var box = new Border
        {
            Background = System.Windows.Media.Brushes.Transparent,
            BorderBrush = filled ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(153, 255, 255, 255)) : Ui.Brush("Accent"),
            BorderThickness = new Thickness(2, 0, 0, 0),
            Padding = new Thickness(8, 1, 4, 1), Margin = new Thickness(0, 2, 0, 5),
            Cursor = Cursors.Hand, Child = inner,
        };
        box.MouseLeftButtonUp += (_, e) =>
        {
            if (_selecting) return;
            // This goes through the public JumpTo, which briefly flashes the quoted row instead of
            // keeping its tint.
            JumpTo(quote.Id);
            e.Handled = true;
        };
        return box;
    }

    /// <summary>
    /// File actions appear only when both a file and a stored value are given; the stored value is
    /// passed on to the save dialogs.
    /// </summary>
    private ContextMenu Menu(StoredMessage m, FileAttachment? file, string? stored = null)
    {
        var menu = new ContextMenu();
        // Deleted messages and event messages are not live, and most actions are either left out
        // or disabled for them.
        var live = !m.IsDeleted && !m.IsEvent;
        if (live && Chat.CanSend(_target))
        {
            // StaysOpenOnClick keeps the menu from closing when the emoji row itself is clicked;
            // the buttons close it through the callback.
            menu.Items.Add(new MenuItem { Header = QuickReactions(m, () => menu.IsOpen = false), StaysOpenOnClick = true, Focusable = false });
            menu.Items.Add(new MenuItem
            {
                Header = "More reactions",
                Items = { new MenuItem { Header = MoreReactions(m, () => menu.IsOpen = false), StaysOpenOnClick = true, Focusable = false } },
            });
            menu.Items.Add(new Separator());
            Item("Reply", () => StartReply(m));
            if (m.IsEditable()) Item("Edit", () => StartEditing(m));
        }
        // A file message can be forwarded only when a stored copy exists.
        if (live && (file is null || stored is not null)) Item("Forward…", () => Forward([m]));
        // At most one copy action is added: coordinates for a location, the ID for a contact, or
        // the text for a message without a file.
        if (live && m.Attachment is MessageAttachment.Location located)
            Item("Copy coordinates", () => Clipboard.SetText(located.Place.Url));
        else if (live && m.Attachment is MessageAttachment.Contact card)
            Item("Copy Soltetor ID", () => Clipboard.SetText(card.Card.Id.Display));
        else if (live && file is null) Item("Copy", () => Clipboard.SetText(m.Text));
        var caption = file?.Caption;
        if (live && caption is not null) Item("Copy Caption", () => Clipboard.SetText(caption));
        if (live && file is not null && file.IsVisual)
            Item(file.IsVideo ? "Play" : "View", () => OpenViewer(m));
        // These items are added without checking live, so for a deleted or event message with a
        // stored file they appear disabled.
        if (file is not null && stored is not null)
        {
            Item(file.IsVisual ? "Open with Default App" : "Open", () => Open(m, file));
            // Open with, Show in Folder and Open do nothing when Chat.OpenableFile returns null.
            Item("Open with…", () => { if (Chat.OpenableFile(file) is { } path) FileOpen.OpenWith(Window.GetWindow(this), path, FileSender(m)); });
            if (file.IsVisual)
                Item("Save to Pictures\\Soltetor", () => MediaViewer.SaveCopy(Window.GetWindow(this), stored, file.Name,
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Soltetor")));
            Item("Show in Folder", () => { if (Chat.OpenableFile(file) is { } path) FileOpen.ShowInFolder(path); });
            Item("Save to Downloads", () =>
            {
                // A null result is turned into an exception so the same dialog reports both
                // outcomes.
                try { if (Chat.SaveToDownloads(file) is null) throw new IOException("The file couldn't be copied to Downloads."); }
                catch (Exception ex) { Dialogs.Message(Window.GetWindow(this), "Could not save", ex.Message); }
            });
            Item("Save As…", () => MediaViewer.SaveCopy(Window.GetWindow(this), stored, file.Name));
        }
        if (live)
        {
            Item(m.IsStarred ? "Unstar" : "Star", () => Chat.SetStarred(m, !m.IsStarred));
            var pinned = _pinnedIds.Contains(m.Id);
            if (Chat.CanSend(_target)) Item(pinned ? "Unpin" : "Pin", () => Chat.SetPinned(m, !pinned));
            if (m.IsOutgoing) Item("Info", () =>
            {
                Dialogs.MessageInfo(Window.GetWindow(this), m, _target.Name, Chat);
                // The page is refreshed after the info dialog returns.
                Refresh();
            });
        }
        // The separator is added only when items come before it, so a menu with just Select and
        // Delete starts without one.
        if (menu.Items.Count > 0) menu.Items.Add(new Separator());
        Item("Select", () => StartSelecting(m));
        Item("Delete…", () => Dialogs.DeleteMessage(Window.GetWindow(this), m, _target.Name, _target.GroupId != null, Chat));
        return menu;

        // The local function adds to the menu built above, and the item's position follows the
        // order of the calls.
        void Item(string header, Action action)
        {
            // Select, Delete… and the star items stay enabled on non-live messages; every other
            // item is disabled there.
            var enabled = live || header is "Select" or "Delete…" or "Star" or "Unstar";
            var item = new MenuItem { Header = header, IsEnabled = enabled };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
    }

    /// <summary>A copy of the file, gone when the session ends.</summary>
    private void Open(StoredMessage m, FileAttachment file)
    {
        // Nothing happens when no openable path is found.
        if (Chat.OpenableFile(file) is not { } path) return;
        FileOpen.Open(Window.GetWindow(this), path, FileSender(m));
    }

    /// <summary>
    /// Outgoing files have no sender name; for incoming ones the author is used, falling back to
    /// the peer id when the author is null.
    /// </summary>
    private string? FileSender(StoredMessage m) => m.IsOutgoing ? null : AuthorName(m.Author ?? m.PeerId);

    /// <summary>Fills an empty draft with the given text and focuses it.</summary>
    public void SetDraft(string text)
    {
        // An existing draft is never overwritten.
        if (_draft.Text.Length > 0) return;
        _draft.Text = text;
        _draft.CaretIndex = text.Length;
        _draft.Focus();
    }

    private void StartReply(StoredMessage m)
    {
        // Starting a reply leaves editing mode but keeps the draft text as it is.
        _editing = null;
        _replyTo = m;
        // For your own message the author is your id, or an empty string when it isn't known yet.
        _quoteAuthor.Text = AuthorName(m.IsOutgoing ? Chat.MyId?.Raw ?? "" : m.Author ?? m.PeerId);
        _quoteText.Text = Quote.Preview(m.Text, m.File);
        _quoteBar.Visibility = Visibility.Visible;
        _draft.Focus();
    }

    private void StartEditing(StoredMessage m)
    {
        _replyTo = null;
        _editing = m;
        _quoteAuthor.Text = "Editing message";
        _quoteText.Text = Quote.Preview(m.Text, null);
        _quoteBar.Visibility = Visibility.Visible;
        // The draft is replaced with the message's text and the caret is moved to its end.
        _draft.Text = m.Text;
        _draft.CaretIndex = _draft.Text.Length;
        UpdateComposerButtons();
        _draft.Focus();
    }

    private void CancelReply()
    {
        // The draft is cleared only when leaving edit mode, since it then held the edited text;
        // text typed for a reply is kept.
        if (_editing is not null) _draft.Text = "";
        _editing = null;
        _replyTo = null;
        UpdateComposerButtons();
        _quoteBar.Visibility = Visibility.Collapsed;
    }

    public void JumpTo(string id) => JumpTo(id, false);

    private void JumpTo(string id, bool keep)
    {
        // If the row isn't built and not all rows are shown, the id is stored in _pendingJump and
        // the list is rebuilt with _showAll set, then this returns without scrolling.
        if (!_rows.ContainsKey(id) && !_showAll)
        {
            _pendingJump = id;
            _showAll = true;
            Rebuild();
            return;
        }
        // Loaded priority lets layout finish before the row is brought into view. If the row is
        // still missing, the queued call does nothing.
        Dispatcher.BeginInvoke(() =>
        {
            if (!_rows.TryGetValue(id, out var row)) return;
            row.BringIntoView();
            // A selected row keeps its selection background and isn't flashed.
            if (_selected.Contains(id)) return;
            // With keep set, the row gets a lasting tint instead of the timed flash.
            if (keep) { Tint(id); return; }
            row.Background = Ui.Brush("Selection");
            // The highlight lasts 1.2 seconds, and each jump uses its own timer.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                // The background is cleared only if the row wasn't selected or made the search hit
                // in the meantime.
                if (!_selected.Contains(id) && SearchHit != id)
                    row.Background = System.Windows.Media.Brushes.Transparent;
            };
            timer.Start();
        }, DispatcherPriority.Loaded);
    }
}
