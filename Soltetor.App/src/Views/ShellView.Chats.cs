/*
 * Builds and maintains the sidebar list: `RebuildList` gathers conversations, requests, nearby
 * peers and drops, filters them by the current chip and search text, and produces an ordered set
 * of `ListBoxItem` rows. Each row goes through `Cached`, keyed by a string and reused while its
 * state string is unchanged. The result is reconciled into `_list.Items` in place, and the
 * selection is restored. The row builders (`ChatRow`, `PreviewLine`, `ListTick`, `RequestsRow`,
 * `PersonRow`) draw the visuals, and the context menus call into the chat service and then
 * `Refresh`. `RefreshNow` runs a manual network pull with a spinning icon, `ShowNotice` shows a
 * timed message, and `AskAboutDrop` asks once whether to accept incoming files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Soltetor.App.Controls;
using Soltetor.Core.Chat;
using Soltetor.Core.Identity;
using Soltetor.Core.Nearby;
using Media = System.Windows.Media;

namespace Soltetor.App.Views;

/// The left sidebar: the chat list, contact requests, nearby people, drops, and
/// the context menus attached to each.
public sealed partial class ShellView
{
    /// Rebuilds the sidebar. Rows are reused whenever their content hasn't changed, so a
    /// refresh that changes nothing doesn't rebuild the list.
    private void RebuildList()
    {
        // Set first so that the selection changes caused by inserting, removing and reselecting
        // items below are ignored by the list's SelectionChanged handler; it is cleared again at
        // the end.
        _refreshing = true;
        // Chip titles and their selected look are updated before the rows so that both reflect the
        // same `_filter` and unread counts.
        UpdateChips();

        var query = _search.Text.Trim();
        // Active and archived conversations are pooled here, and the chip filter (which also sees
        // the manual unread marks) decides which of them count.
        var chats = Chat.Conversations.Concat(Chat.Archived)
            .Where(c => ChatFilter.Matches(_filter, c, _marks.Marked)).ToList();
        // An empty query keeps every chat; otherwise the name or the last message text must
        // contain it, compared case-insensitively in the current culture, with a null last text
        // treated as empty.
        var filteredChats = chats.Where(c => query.Length == 0
            || c.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || (c.LastText ?? "").Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToList();
        // Nearby people are matched on display name only; the chip filter does not apply to them.
        var people = Nearby.VisiblePeers.Where(p => query.Length == 0
            || p.DisplayName.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToList();

        // The filters item always comes first. The header's state is the unseen count plus the
        // refreshing flag, e.g. "3|False", so the header is rebuilt when either changes.
        var rows = new List<ListBoxItem> { _filtersItem, Cached("chats-header", Chat.UnseenChats + "|" + _app.IsRefreshing, ChatsHeader) };

        // The requests row appears only when the filter allows it and there is at least one
        // request.
        var showRequests = ChatFilter.ShowsRequests(_filter) && Chat.Requests.Count > 0;
        if (showRequests)
            rows.Add(Cached("requests",
                string.Join(",", Chat.Requests.Select(r => r.PeerId + r.Name)),
                () => Row(new Item.Requests(), RequestsRow())));

        // The empty note appears when no chat survives, unless the requests row is showing and no
        // search is typed. Its state records only whether a query exists, not its text, because
        // the note's wording depends only on that.
        if (filteredChats.Count == 0 && (query.Length > 0 || !showRequests))
            rows.Add(Cached("no-chats", _filter + "|" + (query.Length == 0 ? "none" : "match"),
                () => Note(query.Length > 0 ? "No chats match" : (ChatFilter.EmptyState(_filter) ?? "No chats yet"))));
        // Each chat row is keyed by its PeerId, and `ChatRowState` decides whether the existing
        // row can be reused.
        foreach (var c in filteredChats)
            rows.Add(Cached("chat:" + c.PeerId, ChatRowState(c), () => Row(new Item.Chat(c.PeerId), ChatRow(c), ChatMenu(c))));

        // The row text embeds the archive count, which is why that count alone serves as the
        // state.
        if (ChatFilter.ShowsArchivedRow(_filter) && Chat.Archived.Count > 0)
            rows.Add(Cached("archived", Chat.Archived.Count.ToString(),
                () => Row(new Item.Archived(), IconRow("\uE7B8", $"Archived ({Chat.Archived.Count})"))));

        // An empty state means the header is built once and reused for as long as its cache entry
        // survives.
        rows.Add(Cached("network-header", "", NetworkHeader));
        if (people.Count == 0)
            rows.Add(Cached("no-people", "", () => Note("Looking for people… Anyone running Soltetor on this Wi-Fi or LAN appears here.")));
        foreach (var p in people)
            rows.Add(Cached("person:" + p.Id.Raw, p.DisplayName + "|" + Chat.PhotoFile(p.Id.Raw),
                () => Row(new Item.Person(p.Id), PersonRow(p), PersonMenu(p))));

        if (Chat.Drops.Count > 0)
        {
            // The number of active drops is the state, so the "going" count in the label stays
            // current.
            var moving = Chat.Drops.Count(d => d.IsActive);
            rows.Add(Cached("drops", moving.ToString(),
                () => Row(new Item.Drops(), IconRow("\uE896", moving > 0 ? $"Files on this Wi-Fi · {moving} going" : "Files on this Wi-Fi"))));
        }

        // Reconcile with the old list in place rather than clearing it: rows
        // already in the right place are left alone.
        var keep = new HashSet<ListBoxItem>(rows);
        // Cache entries whose rows were not produced in this pass are dropped, so a row that
        // disappears and later returns is built fresh. The keys are copied with ToList before
        // removal so the dictionary is not changed while it is being enumerated.
        foreach (var dead in _rowCache.Where(e => !keep.Contains(e.Value.row)).Select(e => e.Key).ToList())
            _rowCache.Remove(dead);
        // Each position is compared by reference. A mismatch moves the wanted row from wherever it
        // sits, or inserts it if it is new. For example, old [A,B,C] and new [A,C]: at i=1, C is
        // found at 2, removed and inserted at 1, giving [A,C,B], and the trailing loop then
        // removes B.
        for (var i = 0; i < rows.Count; i++)
        {
            if (i >= _list.Items.Count || !ReferenceEquals(_list.Items[i], rows[i]))
            {
                var had = _list.Items.IndexOf(rows[i]);
                if (had >= 0) _list.Items.RemoveAt(had);
                _list.Items.Insert(i, rows[i]);
            }
        }
        while (_list.Items.Count > rows.Count) _list.Items.RemoveAt(_list.Items.Count - 1);

        // Only rows built by `Row` carry an Item tag. If nothing equals `_selection`, the list
        // selection becomes null.
        _list.SelectedItem = rows.FirstOrDefault(i => i.Tag is Item x && x == _selection);
        _refreshing = false;
    }

    /// Reuses the previous row when the inputs haven't changed, so a refresh that
    /// changes nothing doesn't rebuild the list.
    private ListBoxItem Cached(string key, string state, Func<ListBoxItem> make)
    {
        // A hit requires both the key and an identical state string; otherwise the row is rebuilt
        // and overwrites the entry.
        if (_rowCache.TryGetValue(key, out var hit) && hit.state == state)
            return hit.row;
        var row = make();
        _rowCache[key] = (row, state);
        return row;
    }

    /// A row's whole identity, for `Cached`.
    private string ChatRowState(ConversationSummary c)
    {
        // Group chats have no peer id, so presence and typing are only computed for one-to-one
        // chats.
        SoltetorId? id = c.IsGroup ? null : SoltetorId.Parse(c.PeerId);
        // A group's photo is its avatar file, or the thumbnail it falls back to.
        var photo = c.GroupId != null ? Chat.GroupPhotoFile(c.GroupId)
            ?? (Chat.GroupPhotoThumb(c.GroupId) is { } thumb ? System.Convert.ToBase64String(thumb) : null) : Chat.PhotoFile(c.PeerId);
        // This must cover everything `ChatRow` draws, including the same presence test as its
        // `open` flag, or stale rows would be reused. The short time text is included so that a
        // relative time change triggers a rebuild; a null timestamp formats as 0.
        return string.Join("|", c.Name, c.LastText, c.LastIsFile, c.LastIsDeleted, c.LastTimestamp, c.UnreadCount,
            c.LastIsMine, c.LastState, c.LastMime, c.LastCaption, c.LastSenderName,
            c.IsArchived, id is { } peer && (Chat.OpenApps.Contains(peer) || Chat.Online.Contains(peer) || Chat.ConnectedPeers.Contains(peer) || Nearby.IsNearby(peer)), id is { } typing && Chat.IsTyping(typing),
            photo, Format.Short(c.LastTimestamp ?? 0), _marks.IsMarked(c.PeerId));
    }

    private ListBoxItem ChatsHeader()
    {
        var panel = new DockPanel();
        // There is a single refresh button shared across rebuilds. A WPF element can have only one
        // parent, so it is detached from the previous header's panel first.
        if (_refreshButton.Parent is Panel p) p.Children.Remove(_refreshButton);
        DockPanel.SetDock(_refreshButton, Dock.Right);
        panel.Children.Add(_refreshButton);

        var unseen = Chat.UnseenChats;
        // The badge appears only for a positive count, with a singular label for exactly one.
        if (unseen > 0)
        {
            var badge = Ui.UnseenBadge(unseen, unseen == 1 ? "1 unread" : $"{unseen} unread");
            DockPanel.SetDock(badge, Dock.Right);
            panel.Children.Add(badge);
        }
        // Added last so that it fills the space the right-docked button and badge leave.
        panel.Children.Add(new TextBlock
        {
            Text = "Chats", FontSize = 12, FontWeight = FontWeights.Medium,
            Foreground = Ui.Brush("Mute"), VerticalAlignment = VerticalAlignment.Center,
        });
        var item = new ListBoxItem { Content = panel, Focusable = false, Margin = new(0, 6, 0, 0) };
        // Clicks that do not land inside a Button are marked handled, so the header cannot become
        // the list selection while the refresh button still works.
        item.PreviewMouseLeftButtonDown += static (_, e) =>
        {
            if (e.OriginalSource is not DependencyObject d || FindButton(d) == null) e.Handled = true;
        };
        return item;
    }

    private Button RefreshButton()
    {
        var button = Ui.IconButton("\uE72C", "Refresh (F5)", () => RefreshNow(), 13);
        button.Padding = new(4);
        AutomationProperties.SetName(button, "Refresh");
        // The cast assumes the icon button's content is a FrameworkElement.
        var icon = (FrameworkElement)button.Content;
        // Centring the origin makes the rotation spin the glyph in place.
        icon.RenderTransformOrigin = new(0.5, 0.5);
        // `_refreshSpin` is the transform whose Angle `RefreshNow` animates.
        icon.RenderTransform = _refreshSpin;
        return button;
    }

    /// Manual pull of the network — new requests, new messages, new people.
    private async void RefreshNow()
    {
        // The button is also disabled below, but this guard covers the F5 path, which bypasses the
        // button.
        if (_app.IsRefreshing) return;
        _refreshButton.IsEnabled = false;
        // Spins from 0 to 360 degrees every 0.9 s, repeating until the animation is cleared in the
        // finally block.
        _refreshSpin.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9))
            { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
        try
        {
            var result = await _app.Refresh();
            if (result == RefreshOutcome.Offline)
                ShowNotice("No network connection. Showing saved messages.");
        }
        finally
        {
            // Passing null removes the animation, and the angle is set back to 0 so the icon rests
            // upright.
            _refreshSpin.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
            _refreshSpin.Angle = 0;
            _refreshButton.IsEnabled = true;
        }
        // Runs after a successful pull so that the list and the page show what was fetched.
        Refresh();
    }

    /// Shows a message over the list and retires it after a few seconds.
    public void ShowNotice(string text)
    {
        _noticeText.Text = text;
        _notice.Visibility = Visibility.Visible;
        // Stopping and restarting the timer gives a new notice its full three seconds even when an
        // earlier one is still showing.
        _noticeTimer.Stop();
        _noticeTimer.Start();
        // Raising a live-region event lets screen readers announce the new text.
        System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(_notice)?
            .RaiseAutomationEvent(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
    }

    private ListBoxItem NetworkHeader()
    {
        var panel = new DockPanel();
        // Opens the new-chat dialog through `NewChat`.
        var addButton = Ui.IconButton("\uE710", "Add by Soltetor ID", NewChat, 13);
        addButton.Padding = new(4);
        DockPanel.SetDock(addButton, Dock.Right);
        panel.Children.Add(addButton);
        panel.Children.Add(new TextBlock
        {
            Text = "Nearby", FontSize = 12, FontWeight = FontWeights.Medium,
            Foreground = Ui.Brush("Mute"), VerticalAlignment = VerticalAlignment.Center,
        });
        var item = new ListBoxItem { Content = panel, Focusable = false, Margin = new(0, 14, 0, 0) };
        // Same click rule as the chats header: only the add button reacts.
        item.PreviewMouseLeftButtonDown += static (_, e) =>
        {
            if (e.OriginalSource is not DependencyObject d || FindButton(d) == null) e.Handled = true;
        };
        return item;
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element and returns the first Button, or null once
    /// the root is passed.
    /// </summary>
    private static Button? FindButton(DependencyObject? d)
    {
        for (var cur = d; cur != null; cur = Media.VisualTreeHelper.GetParent(cur))
            if (cur is Button b) return b;
        return null;
    }

    /// <summary>
    /// Notes are disabled, unfocusable and untagged, so they can never be selected.
    /// </summary>
    private static ListBoxItem Note(string text) => new()
    {
        Content = new TextBlock
        {
            Text = text, Style = Ui.Res<Style>("Caption"),
            TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.None,
        },
        IsEnabled = false, Focusable = false,
    };

    /// <summary>
    /// The Tag is the Item that SelectionChanged passes to `Select` and that `RebuildList` matches
    /// when restoring the selection.
    /// </summary>
    private static ListBoxItem Row(Item tag, UIElement content, System.Windows.Controls.ContextMenu? menu = null) =>
        new() { Content = content, Tag = tag, ContextMenu = menu };

    private FrameworkElement ChatRow(ConversationSummary c)
    {
        // A row: [avatar] [name + preview] [unread badge]
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });

        // Groups get no peer photo here; `ForGroup` supplies the group's picture instead.
        var avatar = new Avatar { NameText = c.Name, Size = 40, IsGroup = c.IsGroup, Photo = c.IsGroup ? null : Chat.PhotoFile(c.PeerId), Margin = new(0, 0, 10, 0) };
        if (c.GroupId is { } gid) avatar.ForGroup(Chat, gid);
        // The chat target is resolved at click time, and nothing happens if it can no longer be
        // resolved.
        QuickCard.Attach(avatar, () => PhotoSubject.Of(Chat, c), Chat,
            () => { if (ChatTarget.Of(c) is { } target) OpenChat(target); },
            () => { if (ChatTarget.Of(c) is { } target) ShowInfo(target); });
        SoltetorId? peerId = c.IsGroup ? null : SoltetorId.Parse(c.PeerId);
        // Must match the presence test in `ChatRowState`, since that is what decides whether this
        // row is reused.
        var open = peerId is { } id && (Chat.OpenApps.Contains(id) || Chat.Online.Contains(id) || Chat.ConnectedPeers.Contains(id) || Nearby.IsNearby(id));
        if (peerId != null)
        {
            // The wrapper takes over the avatar's margin so the dot can overlay the avatar's
            // bottom-right corner.
            var presence = new Grid { VerticalAlignment = VerticalAlignment.Center, Margin = avatar.Margin };
            avatar.Margin = new(0);
            presence.Children.Add(avatar);
            var dot = new Border
            {
                Width = 12, Height = 12, CornerRadius = new(6),
                Background = Ui.Brush(open ? "Online" : "Line"),
                // The sidebar's own background, resolved per theme — not a drawn colour.
                BorderBrush = Ui.Brush("PlainBackground"),
                BorderThickness = new(2),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new(0, 0, -1, -1),
            };
            // Colour alone doesn't survive greyscale, and nothing said what grey meant.
            if (open) dot.ToolTip = "Online";
            presence.Children.Add(dot);
            grid.Children.Add(presence);
        }
        else
            grid.Children.Add(avatar);

        // A two-by-two layout: name and time on top, preview and unread pill below.
        var middle = new Grid { VerticalAlignment = VerticalAlignment.Center };
        middle.RowDefinitions.Add(new());
        middle.RowDefinitions.Add(new());
        middle.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        middle.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        // The count combines the real unread count with the manual mark, and a positive value both
        // bolds the name and shows the pill.
        var badge = UnreadMark.BadgeCount(c.UnreadCount, _marks.IsMarked(c.PeerId));
        var name = Ui.Text(c.Name, "Headline");
        name.FontSize = 14.5;
        name.FontWeight = badge > 0 ? FontWeights.SemiBold : FontWeights.Medium;
        middle.Children.Add(name);

        // Chats with no timestamp show no time.
        if (c.LastTimestamp is { } ts)
        {
            var time = Ui.Text(Format.Short(ts), "Caption");
            time.Margin = new(6, 0, 0, 0);
            Grid.SetColumn(time, 1);
            middle.Children.Add(time);
        }

        // Typing is only tracked for one-to-one chats.
        var preview = PreviewLine(c, peerId is { } typingId && Chat.IsTyping(typingId), badge > 0);
        preview.Margin = new(0, 1, 0, 0);
        Grid.SetRow(preview, 1);
        middle.Children.Add(preview);

        if (badge > 0)
        {
            var pill = Ui.Badge(badge);
            pill.Margin = new(6, 0, 0, 0);
            Grid.SetRow(pill, 1);
            Grid.SetColumn(pill, 1);
            middle.Children.Add(pill);
        }

        Grid.SetColumn(middle, 1);
        grid.Children.Add(middle);
        return grid;
    }

    /// The line under a chat's name: what was said, and — when this side said it —
    /// how far it's got. Precedence lives in `Soltetor.Core.Chat.ListPreview`; this method
    /// only decides which prefix is worth drawing.
    public static FrameworkElement PreviewLine(ConversationSummary c, bool typing, bool unread = false)
    {
        // Voice messages are bare `voice-<hex>.m4a` filenames — the list can't
        // transcribe them, and a filename isn't a useful preview either way.
        var voice = c.LastIsFile && (c.LastText ?? "").StartsWith("voice-", StringComparison.Ordinal)
            && (c.LastText ?? "").EndsWith(".m4a", StringComparison.Ordinal);
        // The first match wins: typing, awaiting acceptance, deleted, voice, other file, then
        // plain text.
        var text = typing ? "typing…"
            : c.IsAwaitingAccept ? "Waiting for them to accept"
            : c.LastIsDeleted ? "Message deleted"
            : voice ? "🎤 Voice message"
            : c.LastIsFile ? c.LastFilePreview
            : (c.LastText ?? "");
        // A request the other side hasn't answered has no delivery story yet —
        // nothing has been sent, let alone delivered.
        var prefix = c.IsAwaitingAccept ? ListPreview.Prefix.Nothing : ListPreview.For(c, typing);
        // The prefix text comes from `ListPreview` and is drawn in the same run as the text.
        var label = Ui.Text(prefix.Text + text, "Caption");
        label.FontSize = 13;
        // An unread chat's preview is drawn in the ink colour.
        if (unread) label.Foreground = Ui.Brush("Ink");
        // Without a tick icon, the label alone is the whole line.
        if (prefix.Icon == ListPreview.Icon.None) return label;

        var panel = new DockPanel { LastChildFill = true };
        var tick = ListTick(prefix.Icon);
        DockPanel.SetDock(tick, Dock.Left);
        panel.Children.Add(tick);
        panel.Children.Add(label);
        return panel;
    }

    /// The chat list's small delivery ticks, sized to fit a 13px line.
    private static FrameworkElement ListTick(ListPreview.Icon icon)
    {
        // Unlisted icon values fall to the last arm and show as "Sending".
        var (element, label) = icon switch
        {
            ListPreview.Icon.DoubleTickRead => ((FrameworkElement)Ui.Ticks(true, Ui.Brush("ReadTick"), 11), "Read"),
            ListPreview.Icon.DoubleTick => (Ui.Ticks(true, Ui.Brush("Secondary"), 11), "Delivered"),
            ListPreview.Icon.Tick => (Ui.Ticks(false, Ui.Brush("Secondary"), 11), "Sent"),
            ListPreview.Icon.Failed => (Ui.Icon("\uE783", 10, Ui.Brush("Danger")), "Not sent"),
            _ => (Ui.Icon("\uE823", 10, Ui.Brush("Secondary")), "Sending"),
        };
        element.Margin = new(0, 0, 4, 0);
        element.ToolTip = label;
        return element;
    }
    public ContextMenu ChatMenu(ConversationSummary c)
    {
        var menu = new ContextMenu();
        // A local helper that adds a titled item and runs its action on click.
        void Add(string title, Action action)
        {
            var mi = new MenuItem { Header = title };
            mi.Click += (_, _) => action();
            menu.Items.Add(mi);
        }

        Add("Info", () => Select(new Item.Info(c.PeerId)));
        var marked = _marks.IsMarked(c.PeerId);
        // Toggles: if the chat counts as unread by count or mark, the mark is cleared and the
        // messages are marked read; otherwise a manual mark is added.
        Add(UnreadMark.MenuTitle(c.UnreadCount, marked), () =>
        {
            if (UnreadMark.IsUnread(c.UnreadCount, marked)) { _marks.Clear(c.PeerId); Chat.MarkAllRead(c.PeerId); }
            else _marks.Mark(c.PeerId);
            Refresh();
        });
        if (c.IsArchived)
            Add("Unarchive", () => Chat.SetArchived(c.PeerId, false));
        else
            Add("Archive", () => Chat.SetArchived(c.PeerId, true));

        menu.Items.Add(new Separator());
        // Destructive actions look destructive.
        var delete = new MenuItem { Header = "Delete chat…", Foreground = Ui.Brush("Danger") };
        delete.Click += (_, _) =>
        {
            // Groups and one-to-one chats use different confirmation wording, and the first tuple
            // element is unused.
            var (_, body, button) = (c.IsGroup ? InfoRules.GroupConfirmation(InfoRules.Entry.DeleteChat)
                : InfoRules.Confirmation(InfoRules.Entry.DeleteChat, c.Name)).Value;
            // Cancelling leaves the chat untouched.
            if (!Dialogs.Confirm(System.Windows.Window.GetWindow(this), $"Delete chat with {c.Name}?", body, button, destructive: true)) return;
            Chat.DeleteChat(c.PeerId);
            // Clears any manual mark for the deleted chat, and refreshes only if one existed.
            ChatDeleted(c.PeerId);
            // If the deleted chat was open, the selection is cleared, which shows the radar.
            if (_selection is Item.Chat sc && sc.Conversation == c.PeerId) Select(null);
        };
        menu.Items.Add(delete);
        return menu;
    }

    public void ChatDeleted(string conversation)
    {
        // `Clear` reports whether a mark was removed, so the list is rebuilt only on a real
        // change.
        if (_marks.Clear(conversation)) Refresh();
    }

    public void MarkRead(string conversation)
    {
        // Unlike `ChatDeleted`, this always refreshes, because marking as read changes the unread
        // counts.
        _marks.Clear(conversation);
        Chat.MarkAllRead(conversation);
        Refresh();
    }

    private FrameworkElement RequestsRow()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var icon = new Border
        {
            Width = 40, Height = 40, CornerRadius = new(20), Background = Ui.Brush("AvatarFill"),
            Margin = new(0, 0, 10, 0), Child = Ui.Icon("\uE8F2", 17, Ui.Brush("AvatarText")),
        };
        grid.Children.Add(icon);

        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(Ui.Text("Chat requests", "Headline"));
        // Lists every requester's name, comma-separated, under the heading.
        words.Children.Add(Ui.Text(string.Join(", ", Chat.Requests.Select(r => r.Name)), "Caption"));
        Grid.SetColumn(words, 1);
        grid.Children.Add(words);

        var pill = Ui.Badge(Chat.Requests.Count);
        Grid.SetColumn(pill, 2);
        grid.Children.Add(pill);
        return grid;
    }

    private static FrameworkElement IconRow(string glyph, string text)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var icon = Ui.Icon(glyph, 16);
        icon.Margin = new(12, 0, 14, 0);
        panel.Children.Add(icon);
        panel.Children.Add(Ui.Text(text, "Body"));
        return panel;
    }

    private FrameworkElement PersonRow(NearbyAdvert p)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var avatar = new Avatar { NameText = p.DisplayName, Size = 36, Photo = Chat.PhotoFile(p.Id.Raw), Margin = new(0, 0, 10, 0) };
        // The info action opens the info page when a chat is possible; otherwise it selects the
        // person, which shows the request profile.
        QuickCard.Attach(avatar, () => PhotoSubject.Person(Chat, p.Id.Raw, p.DisplayName), Chat,
            () => Select(new Item.Person(p.Id)),
            () => { if (Chat.CanChat(p.Id)) ShowInfo(ChatTarget.Person(p.Id, p.DisplayName, p.PublicKey)); else Select(new Item.Person(p.Id)); });
        panel.Children.Add(avatar);
        var name = Ui.Text(p.DisplayName, "Body");
        name.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(name);
        return panel;
    }

    /// <summary>
    /// A new radar view is created each time it is shown.
    /// </summary>
    private FrameworkElement Radar() => new RadarView(_profile, Chat, Nearby);

    private ContextMenu PersonMenu(NearbyAdvert p)
    {
        var menu = new ContextMenu();
        var sendFiles = new MenuItem { Header = "Send Files…" };
        sendFiles.Click += (_, _) => SendDrop(p.Id, p.DisplayName);
        menu.Items.Add(sendFiles);
        return menu;
    }

    public void SendDrop(SoltetorId peer, string name)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Send files to " + name, Multiselect = true };
        // Returns on cancel or when no file is chosen.
        if (dialog.ShowDialog(System.Windows.Window.GetWindow(this)) != true || dialog.FileNames.Length == 0) return;
        Chat.SendDrop(dialog.FileNames, peer, name);
        // Switches to the drops page so the outgoing transfer is visible.
        Select(new Item.Drops());
    }

    // A received drop is shown and asked about once; after that it lives in Drops with Save / Reveal / Delete.
    private void AskAboutDrop(DropView drop)
    {
        if (drop.IsOutgoing) return; // Core raises DropOffered for the sender's own drops too.
        // One file is shown by name and size; several are shown as a count with the total size.
        var summary = drop.Files.Count == 1
            ? $"{drop.Files[0].Name} ({Soltetor.Core.Session.DropNames.HumanSize(drop.TotalSize)})"
            : $"{drop.Files.Count} files ({Soltetor.Core.Session.DropNames.HumanSize(drop.TotalSize)})";
        if (Dialogs.Confirm(System.Windows.Window.GetWindow(this), "Files from " + drop.PeerName,
                $"{drop.PeerName} wants to send you {summary}. They're saved to Downloads\\Soltetor.",
                "Accept", destructive: false))
        {
            // Accepting switches to the drops page, and any other answer declines the drop.
            Chat.AcceptDrop(drop.Id);
            Select(new Item.Drops());
        }
        else
            Chat.DeclineDrop(drop.Id);
    }

    private void NewChat()
    {
        // Null means the dialog was cancelled.
        var target = Dialogs.NewChat(System.Windows.Window.GetWindow(this), Chat);
        if (target == null) return;
        // A target with a peer id that cannot be chatted with yet goes to the request page;
        // anything else, including targets without a peer id, opens as a chat.
        if (target.PeerId is { } peer && !Chat.CanChat(peer))
            ShowRequest(target);
        else
            OpenChat(target);
    }

    private void NewGroup()
    {
        var target = Dialogs.NewGroup(System.Windows.Window.GetWindow(this), Chat, Nearby);
        // A cancelled dialog returns null and nothing opens.
        if (target != null) OpenChat(target);
    }
}
