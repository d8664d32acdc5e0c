using Soltetor.Core;
using Soltetor.Core.Chat;
using Soltetor.Core.Group;
using Soltetor.Core.Identity;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Soltetor.App.Views;

public sealed partial class ChatPage : Grid
{
    /// <summary>Draw the messages for this chat from the last redraw, again if anything changed.</summary>
    private void Render(IReadOnlyList<StoredMessage> messages, bool hasOlder, int revision, string? transfersKey)
    {
        string? groupId = _target.GroupId;
        // Within 40 pixels of the end counts as at the bottom, so a thread that was near the end
        // follows new messages down.
        bool atBottom = _scroll.VerticalOffset >= _scroll.ScrollableHeight - 40;
        // Recorded before anything is drawn, so a redraw asked for while this one runs sees what
        // it will show.
        _shownRevision = revision;
        _shownTransfers = transfersKey;
        _shown = messages;
        // A new message can put one on screen that matches; a passing redraw must not remove it.
        if (_searching) UpdateSearch(updateText: false, jumpToHit: false);

        _pins = Chat.Pinned(_target);
        _pinnedIds = _pins.Select(p => p.Id).ToHashSet();
        ShowPin();

        // Selection does not survive a redraw; what is left selected and still there is kept.
        HashSet<string> onScreen = messages.Select(m => m.Id).ToHashSet();
        // Ids that are no longer in the list drop out, so the count in the select bar only counts
        // rows that can be seen.
        _selected.IntersectWith(onScreen);

        // What was being replied to, or edited, may have been deleted (by me or by them).
        if (_replyTo is not null && !messages.Any(m => m.Id == _replyTo.Id && !m.IsDeleted)) CancelReply();
        // An edit is ended the same way as a reply when its message is gone or deleted.
        if (_editing is not null && !messages.Any(m => m.Id == _editing.Id && !m.IsDeleted)) CancelReply();
        _reactions = Chat.Reactions(_target);
        // Closed before the rows are cleared, because the panel points at a bubble that is about
        // to be replaced.
        CloseReactions();       // It showed someone's reactions; they may have changed, and be less.
        _messages.Children.Clear();
        _rows.Clear();
        _details.Clear();
        _voiceUpdaters.Clear();
        // With no messages only the note is drawn, but the button for older messages can still
        // follow it.
        if (messages.Count == 0)
        {
            var empty = Ui.Text($"Messages go straight to {_target.Name}'s device, end-to-end encrypted. Nothing is kept on any server.", "Caption", wrap: true);
            empty.TextWrapping = TextWrapping.Wrap;
            empty.TextAlignment = TextAlignment.Center;
            empty.Margin = new Thickness(40);
            _messages.Children.Add(empty);
        }
        if (hasOlder)
        {
            // Setting _showAll and forcing a redraw loads the older messages too; Rebuild sets the
            // revision to -1 so the redraw is not skipped.
            var more = Ui.Button("Show earlier messages", () => { _showAll = true; Rebuild(); }, "PlainButton");
            more.HorizontalAlignment = HorizontalAlignment.Center;
            more.Margin = new Thickness(0, 4, 0, 8);
            _messages.Children.Add(more);
        }
        // Who each group message has not reached yet, and the newest message still undelivered.
        List<StoredMessage> shown = messages.ToList();
        _groupNotes = groupId is null ? null : Chat.GroupUndeliveredNotes(groupId, shown);
        // Only the newest undelivered message is remembered, so a bubble can compare its own id
        // with it.
        _lastUndelivered = shown.LastOrDefault(m => UndeliveredNote(m) is not null)?.Id;

        // Who each message is by, for the clock rule.
        var keys = shown.Select((m, i) => new BubbleTime.Input(
            m.IsEvent ? null : m.IsOutgoing ? Chat.MyId?.Raw ?? "" : m.Author ?? m.PeerId,
            m.Timestamp, m.IsEvent, i == 0 || !Format.SameDay(shown[i - 1].Timestamp, m.Timestamp))).ToList();
        // Each flag lines up with the message at the same index in shown, so the groups below read
        // flags by position.
        var flags = BubbleTime.Rule(keys);
        int item = 0;
        foreach (var grp in MediaRules.Grouped(shown))
        {
            StoredMessage first = grp[0];
            // start and last are indexes into shown; for a group of three starting at 5, start is
            // 5, last is 7 and item moves to 8.
            int start = item;
            int last = item + grp.Count - 1;
            item += grp.Count;

            // A day separator already shows the date, so a pause stamp is only added when the
            // group does not begin a new day.
            if (keys[start].NewDay) _messages.Children.Add(DaySeparator(first.Timestamp));
            else if (flags[start].PauseStampBefore) _messages.Children.Add(PauseStamp(first.Timestamp));
            // The time shown on an album follows its last picture, since that is the newest in the
            // group.
            bool newest = flags[last].ShowsTime;

            _messages.Children.Add(grp.Count > 1
                ? Row(first, AlbumBubble(grp, groupId, newest), grp)
                : Row(first, first.IsEvent ? EventLine(first) : Bubble(first, groupId, newest)));
        }
        // A file to me that is not here yet, so it arriving mid-chat raises the Connecting row.
        if (_target.PeerId is { } ring && Chat.FileRings.TryGetValue(ring, out long since)
            && FileRing.RowVisible(since, ClockOffset.NowMs(), messages.Any(m => !m.IsOutgoing && m.File != null && m.Timestamp >= since)))
            _messages.Children.Add(ConnectingRow(_target.Name));
        // A jump that was waiting for its message to be loaded happens once the row exists; until
        // then it stays pending.
        if (_pendingJump is { } pending && _rows.ContainsKey(pending))
        {
            _pendingJump = null;
            JumpTo(pending, keep: false);
        }
        else if (_shownCount == 0 || atBottom)
            Dispatcher.BeginInvoke(() => _scroll.ScrollToEnd(), System.Windows.Threading.DispatcherPriority.Loaded);
        // Stored after the comparison above, so the next redraw compares against this one.
        _shownCount = messages.Count;
    }

    /// <summary>Says that a file for me is on its way, and announces itself to screen readers.</summary>
    private static FrameworkElement ConnectingRow(string name)
    {
        var text = Ui.Text(FileRing.RowText(name), "Caption", Ui.Brush("Secondary"), wrap: true);
        text.TextAlignment = TextAlignment.Center;
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.Margin = new Thickness(0, 8, 0, 4);
        // With a polite live setting, a screen reader announces the row when it appears, without
        // cutting off what it is saying.
        System.Windows.Automation.AutomationProperties.SetLiveSetting(text, System.Windows.Automation.AutomationLiveSetting.Polite);
        return text;
    }

    private void Rebuild()
    {
        // -1 can never match a real revision, so the next Refresh always redraws.
        _shownRevision = -1;
        Refresh();
    }

    /// <summary>Which bar is shown under the thread, and what it says.</summary>
    private void UpdateBars()
    {
        bool can = Chat.CanSend(_target);
        bool blocked = _target.PeerId is { } p && _app.Nearby.IsBlocked(p);
        // Leaving the app is checked first, then a deleted group. Otherwise the text says the user
        // is no longer a member. It only shows when sending is not possible.
        _cannotSend.Text = _target.PeerId is { } person && Chat.HasLeft(person)
            ? Leaving.NoLongerNote(_title.Text)
            : _target.GroupId is { } ended && Chat.IsGroupEnded(ended)
                ? "This group was deleted. You can read what was said, and remove the chat from the list."
                : "You can't send messages to this group because you're no longer a member.";
        _blockedText.Text = "You blocked " + _title.Text + ". Unblock to message.";
        // Selection mode hides the composer, blocked bar and cannot-send note, so only the select
        // bar is left under the thread.
        _composer.Visibility = can && !blocked && !_selecting ? Visibility.Visible : Visibility.Collapsed;
        _blockedBar.Visibility = can && blocked && !_selecting ? Visibility.Visible : Visibility.Collapsed;
        _cannotSend.Visibility = !can && !_selecting ? Visibility.Visible : Visibility.Collapsed;
        _selectBar.Visibility = _selecting ? Visibility.Visible : Visibility.Collapsed;
        _selectCount.Text = _selected.Count == 1 ? "1 selected" : $"{_selected.Count} selected";
        // Offered when everything there is to change already has what the button would give.
        var picked = Selected().Where(m => !m.IsDeleted && !m.IsEvent).ToList();
        // Deleted messages and event lines cannot be starred, so they do not count. With none
        // left, the button reads Star.
        _starSelected.Content = picked.Count > 0 && picked.All(m => m.IsStarred) ? "Unstar" : "Star";
    }

    private string ReachText()
    {
        if (_target.GroupId is { } gid)
            return Chat.Groups.TryGetValue(gid, out GroupChain? chain) ? $"{chain.Latest.Members.Count} members" : "";
        if (_target.PeerId is not { } id) return "";

        // These are checked in order, and the first match wins: typing shows even when the contact
        // is also online.
        if (Chat.HasLeft(id)) return "No longer on Soltetor";
        if (Chat.IsTyping(id)) return "typing…";
        if (Chat.InternetPeers.Contains(id)) return "Connected over the internet";
        if (Chat.ConnectedPeers.Contains(id)) return "On this Wi-Fi";
        if (_app.Nearby.IsNearby(id)) return "Nearby";
        if (Chat.Online.Contains(id) || Chat.OpenApps.Contains(id)) return "online";
        return Chat.ServerConnected
            ? "Away: messages go through Soltetor's server"
            : "Away: messages wait until Soltetor is connected";
    }

    private string AuthorName(string id)
        => id == Chat.MyId?.Raw ? "You"
        : _target.GroupId is { } gid ? Chat.MemberName(id, gid) : _title.Text;

    /// <summary>A row, with what is shown in a column to its right. It can open the menu on its own.</summary>
    private Grid Row(StoredMessage m, FrameworkElement content, IReadOnlyList<StoredMessage>? album = null)
    {
        // The whole album can be selected, or it counts as several.
        List<string> ids = album?.Select(x => x.Id).ToList() ?? [m.Id];
        // An album is highlighted if any one of its pictures is selected or is the search hit.
        var row = new Grid { Background = ids.Any(_selected.Contains) || ids.Contains(SearchHit ?? "") ? Ui.Brush("Selection") : Brushes.Transparent };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (_selecting)
        {
            // The box is only drawn, not clicked, since IsHitTestVisible is false; the row's mouse
            // handler changes the selection. For an album it is ticked only when every picture is
            // selected.
            var check = new CheckBox { IsChecked = ids.All(_selected.Contains), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 12, 0), IsHitTestVisible = false };
            System.Windows.Automation.AutomationProperties.SetName(check, "Select message");
            row.Children.Add(check);
        }
        Grid.SetColumn(content, 1);
        row.Children.Add(content);
        // Anywhere on the row, the menu on the text works the same. The bubble sits near one side,
        // so the other side of the screen would otherwise be empty space with nothing to press.
        row.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Ctrl or Shift with a click selects even outside selection mode; Shift selects a range from the anchor.
            if (!_selecting && (Keyboard.Modifiers & ModifierKeys.Shift) == 0
                && (Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
            // A range ends at the last id of this row, so Shift-clicking an album takes in all of
            // its pictures.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && _anchor is not null) SelectRange(_anchor, ids[^1]);
            else if (ids.Count > 1) ToggleAll(ids);
            else Toggle(m.Id);
            // Handled during the preview, so a click that selects does not also reach the bubble.
            e.Handled = true;
        };
        // "Show on the screen" for keyboard and accessibility: Context Menu key, or Shift+F10.
        row.Focusable = true;
        row.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Apps && !(e.Key == Key.F10 && (Keyboard.Modifiers & ModifierKeys.Shift) != 0)) return;
            // The row opens the first menu it finds under its content; a row with no menu ignores
            // the key.
            if (FindMenu(content) is not { } menu) return;
            menu.PlacementTarget = content;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
            e.Handled = true;
        };
        // Where a jump or the highlight finds this row.
        foreach (string id in ids) _rows[id] = row;
        return row;
    }

    private static ContextMenu? FindMenu(DependencyObject root)
    {
        // The element's own menu comes before any menu deeper in the tree. Children are searched
        // depth-first in tree order.
        if (root is FrameworkElement fe && fe.ContextMenu is { } own) return own;
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            if (FindMenu(System.Windows.Media.VisualTreeHelper.GetChild(root, i)) is { } m) return m;
        return null;
    }

    /// <summary>The day, between two lines, over the first message of that day.</summary>
    private static FrameworkElement DaySeparator(long ms)
    {
        var row = new Grid { Margin = new Thickness(0, 18, 0, 6) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(new Border { Height = 1, Background = Ui.Brush("Line"), VerticalAlignment = VerticalAlignment.Center });
        var when = new TextBlock { Text = Format.Day(ms), FontSize = 11.5, FontWeight = FontWeights.Medium, Foreground = Ui.Brush("Secondary"), Margin = new Thickness(12, 0, 12, 0) };
        Grid.SetColumn(when, 1);
        row.Children.Add(when);
        var line = new Border { Height = 1, Background = Ui.Brush("Line"), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(line, 2);
        row.Children.Add(line);
        return row;
    }

    /// <summary>The clock shown when a pause is long enough that a stretch of messages started.</summary>
    private static FrameworkElement PauseStamp(long ms)
    {
        var when = new TextBlock { Text = Format.Time(ms), FontSize = 11, Foreground = Ui.Brush("Secondary"), Opacity = 0.8 };
        when.HorizontalAlignment = HorizontalAlignment.Center;
        when.Margin = new Thickness(0, 8, 0, 2);
        return when;
    }

    private FrameworkElement EventLine(StoredMessage m)
    {
        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 4), Background = Brushes.Transparent
        };
        string text = m.Text;
        string? folder = null;
        // A folder file event replaces the stored text with who added what, and it gets a View
        // button.
        if (Chat.FolderFileOf(m.Id) is (var folderGroup, var op))
        {
            folder = folderGroup;
            string who = op.By == Chat.MyId?.Raw ? "You" : Chat.MemberName(op.By, folderGroup);
            string what = Chat.Groups.TryGetValue(folderGroup, out GroupChain? gc) && gc.Latest.IsFolderShare
                ? $"“{gc.Latest.Name}”" : "the group folder";
            text = $"{who} added {op.Name ?? "a file"} to {what}";
        }

        // A buzz and a missed call get a small glyph before the text.
        bool buzz = m.Id.StartsWith("buzz-", StringComparison.Ordinal);
        bool missed = m.Id.StartsWith("call-", StringComparison.Ordinal);
        if (buzz || missed)
        {
            var mark = Ui.Icon(buzz ? "\uEA8F" : "\uE717", 12, Ui.Brush(buzz ? "Wire" : "Danger"));
            mark.Margin = new Thickness(0, 0, 6, 0);
            stack.Children.Add(mark);
        }

        stack.Children.Add(new TextBlock { Text = text, FontSize = 12, Foreground = Ui.Brush(missed ? "Danger" : "Secondary"), TextWrapping = TextWrapping.Wrap, MaxWidth = 460, VerticalAlignment = VerticalAlignment.Center });
        if (folder is not null)
        {
            var view = Ui.Button("View", () => _shell.OpenFolder(folder), "PlainButton");
            view.Margin = new Thickness(6, 0, 0, 0);
            stack.Children.Add(view);
        }
        stack.ContextMenu = Menu(m, null);
        return stack;
    }
}
