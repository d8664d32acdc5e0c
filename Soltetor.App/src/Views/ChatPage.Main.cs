using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using Soltetor.App.Controls;
using Soltetor.Core.Chat;
using Soltetor.Core.Internet;

namespace Soltetor.App.Views;

// The main piece: the page's layout and wiring, and the members the other pieces lean on.
public sealed partial class ChatPage : Grid
{
    /// <summary>Redraws the voice bubbles on screen when the player moves on.</summary>
    private readonly Action _voiceChanged;

    public string Conversation => _target.Conversation;

    private readonly Button _buzz;
    private readonly DispatcherTimer _buzzClock;
    /// <summary>When this page last sent a buzz, on this device's clock.</summary>
    private long? _buzzSent;

    public ChatPage(ChatTarget target, AppServices app, ShellView shell)
    {
        _target = target;
        _app = app;
        _shell = shell;
        Background = Ui.Brush("Background");
        Focusable = true;
        FocusVisualStyle = null;
        // Rows in order: 0 header, 1 pinned strip, 2 search bar, 3 the thread (takes all spare
        // height), 4 the bottom bar. The numbers passed to Place below must match.
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            RowDefinitions.Add(new RowDefinition { Height = height });

        // Header: who this is and how they're reached; clicking it opens the info page.
        _avatar = new Avatar { NameText = target.Name, Size = 36, IsGroup = target.GroupId != null, Margin = new Thickness(0, 0, 10, 0) };
        // A group's avatar follows the group's own record; a one-to-one chat uses the photo stored
        // for the conversation.
        if (target.GroupId is { } g) _avatar.ForGroup(Chat, g);
        else _avatar.Photo = Chat.PhotoFile(target.Conversation);
        _title = new TextBlock { Text = target.Name, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("Ink"), TextTrimming = TextTrimming.CharacterEllipsis };
        _subtitle = Ui.Text("", "Caption", wrap: false);
        var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        names.Children.Add(_title);
        names.Children.Add(_subtitle);
        var who = new StackPanel { Orientation = Orientation.Horizontal };
        who.Children.Add(_avatar);
        who.Children.Add(names);
        var whoButton = new Button { Style = Ui.Res<Style>("PlainButton"), Content = who, ToolTip = "Info" };
        AutomationProperties.SetName(whoButton, "Chat info");
        whoButton.Click += HeaderInfo;
        var tools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // A one-to-one chat can buzz; the button counts down the wait between buzzes.
        _buzz = Ui.Button("Buzz", SendBuzz);
        _buzz.VerticalAlignment = VerticalAlignment.Center;
        _buzzClock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _buzzClock.Tick += (_, _) => ShowBuzzButton();
        // _buzz is built for every chat because Refresh and the one-second clock update it, but
        // only a chat with a peer shows it.
        if (target.PeerId != null) tools.Children.Add(_buzz);
        tools.Children.Add(Ui.IconButton("\uE721", "Search (Ctrl+F)", StartSearch));
        tools.Children.Add(Ui.IconButton("\uE946", "Info", ShowInfo));
        var header = new DockPanel { Margin = new Thickness(14, 8, 10, 8) };
        DockPanel.SetDock(tools, Dock.Right);
        header.Children.Add(tools);
        // A DockPanel's last child fills what is left, so the tools go in first and dock right,
        // and the name button takes the rest.
        header.Children.Add(whoButton);
        // Left alignment keeps the clickable area to the avatar and names, not the whole header
        // width.
        whoButton.HorizontalAlignment = HorizontalAlignment.Left;
        Place(new Border { BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(0, 0, 0, 1), Child = header }, 0);

        // The pinned strip: a click steps to the next pin, the cross unpins it.
        _pinText = new TextBlock { FontSize = 13, Foreground = Ui.Brush("Ink"), TextTrimming = TextTrimming.CharacterEllipsis };
        _pinCount = Ui.Text("", "Caption", wrap: false);
        var pinTitle = new StackPanel { Orientation = Orientation.Horizontal };
        pinTitle.Children.Add(new TextBlock { Text = "Pinned message  ", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("Accent") });
        pinTitle.Children.Add(_pinCount);
        var pinWords = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        pinWords.Children.Add(pinTitle);
        pinWords.Children.Add(_pinText);
        var pin = new DockPanel();
        var unpin = Glyph("\uE711", "Unpin");
        unpin.Click += PinDismiss;
        DockPanel.SetDock(unpin, Dock.Right);
        pin.Children.Add(unpin);
        pin.Children.Add(pinWords);
        _pinBanner = new Border
        {
            Background = Ui.Brush("Raise"), BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 6, 10, 6), Cursor = Cursors.Hand, Child = pin, Visibility = Visibility.Collapsed,
        };
        // The cross is a button, and a button handles its own mouse-up, so a click on the cross
        // unpins without also stepping to the next pin.
        _pinBanner.MouseLeftButtonUp += PinNext;
        Place(_pinBanner, 1);

        // Find in chat.
        _searchField = Ui.Field("Search in this chat");
        _searchField.TextChanged += SearchTextChanged;
        _searchField.KeyDown += SearchKeys;
        _searchCount = Ui.Text("", "Caption", wrap: false);
        _searchCount.VerticalAlignment = VerticalAlignment.Center;
        _searchCount.Margin = new Thickness(10, 0, 4, 0);
        var search = new DockPanel();
        var searchTools = new StackPanel { Orientation = Orientation.Horizontal };
        searchTools.Children.Add(_searchCount);
        searchTools.Children.Add(Ui.IconButton("\uE70E", "Previous result (Enter)", SearchPrevClick, 13));
        searchTools.Children.Add(Ui.IconButton("\uE70D", "Next result (Shift+Enter)", SearchNextClick, 13));
        searchTools.Children.Add(Ui.IconButton("\uE711", "Close search (Esc)", CloseSearch, 13));
        DockPanel.SetDock(searchTools, Dock.Right);
        search.Children.Add(searchTools);
        search.Children.Add(_searchField);
        _searchBar = new Border
        {
            BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(14, 6, 10, 6),
            Child = search, Visibility = Visibility.Collapsed,
        };
        Place(_searchBar, 2);

        // The thread, with the buzz note and the drop hint over it.
        _messages = new StackPanel { Margin = new Thickness(18, 8, 18, 12) };
        _scroll = new ScrollViewer
        {
            Content = _messages, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        _buzzToastText = new TextBlock { FontSize = 13, Foreground = Ui.Brush("Ink") };
        _buzzToast = new Border
        {
            Background = Ui.Brush("Raise"), BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 12, 0, 0), Child = _buzzToastText,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false, Visibility = Visibility.Collapsed,
        };
        // Assertive makes screen readers announce a buzz at once. With hit testing off, clicks
        // pass through the note to the thread.
        AutomationProperties.SetLiveSetting(_buzzToast, AutomationLiveSetting.Assertive);
        var dropText = Ui.Text($"Drop files here to send them to {target.Name}", "Body", Ui.Brush("Ink"), 15);
        dropText.HorizontalAlignment = HorizontalAlignment.Center;
        dropText.VerticalAlignment = VerticalAlignment.Center;
        _dropHint = new Border
        {
            Background = Ui.Brush("Selection"), BorderBrush = Ui.Brush("Accent"), BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(12), Margin = new Thickness(12), Child = dropText,
            IsHitTestVisible = false, Visibility = Visibility.Collapsed,
        };
        // Children of one grid cell overlap in the order added: thread at the bottom, then the
        // buzz note, then the drop hint on top.
        var thread = new Grid();
        thread.Children.Add(_scroll);
        thread.Children.Add(_buzzToast);
        thread.Children.Add(_dropHint);
        Place(thread, 3);

        // Under the thread: the quote strip, then the composer, or what stands in its place.
        _quoteAuthor = new TextBlock { FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("Accent") };
        _quoteText = new TextBlock { FontSize = 12.5, Foreground = Ui.Brush("Secondary"), TextTrimming = TextTrimming.CharacterEllipsis };
        var quoteWords = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        quoteWords.Children.Add(_quoteAuthor);
        quoteWords.Children.Add(_quoteText);
        var quote = new DockPanel();
        var dropQuote = Ui.IconButton("\uE711", "Cancel", CancelReply, 13);
        DockPanel.SetDock(dropQuote, Dock.Right);
        quote.Children.Add(dropQuote);
        quote.Children.Add(quoteWords);
        _quoteBar = new Border
        {
            BorderBrush = Ui.Brush("Accent"), BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(10, 2, 4, 2),
            Margin = new Thickness(16, 8, 12, 0), Child = quote, Visibility = Visibility.Collapsed,
        };

        _draft = Ui.Field("Message");
        // The draft can't grow past what one session message can carry.
        _draft.MaxLength = Soltetor.Core.Session.SessionMessage.MaxTextLength;
        _draft.TextWrapping = TextWrapping.Wrap;
        // The box grows with wrapped lines up to 140 and then scrolls.
        _draft.MaxHeight = 140;
        _draft.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _draft.VerticalContentAlignment = VerticalAlignment.Center;
        _draft.PreviewKeyDown += DraftKeys;
        _draft.TextChanged += DraftTextChanged;
        _draft.TextChanged += ComposerTextChanged;
        // A preview handler sees paste commands before the text box runs them.
        CommandManager.AddPreviewExecutedHandler(_draft, OnPaste);

        _recordingTime = new TextBlock { Text = VoiceNotes.Clock(0), FontSize = 13, Foreground = Ui.Brush("Ink"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 12, 0) };
        // Levels run 0–255, the same scale the voice bubbles draw their waves on.
        _recordingLevel = new ProgressBar { Maximum = 255, Height = 4, Width = 140, VerticalAlignment = VerticalAlignment.Center };
        var recording = new DockPanel();
        var discard = Ui.IconButton("\uE74D", "Discard the recording", CancelRecording, 14);
        DockPanel.SetDock(discard, Dock.Right);
        recording.Children.Add(discard);
        var dot = Ui.Icon("\uE7C8", 12, Ui.Brush("Danger"));
        DockPanel.SetDock(dot, Dock.Left);
        recording.Children.Add(dot);
        DockPanel.SetDock(_recordingTime, Dock.Left);
        recording.Children.Add(_recordingTime);
        recording.Children.Add(_recordingLevel);
        _recordingLevel.HorizontalAlignment = HorizontalAlignment.Left;
        _recordingStrip = new Border { Padding = new Thickness(10, 6, 4, 6), Child = recording, Visibility = Visibility.Collapsed };
        _recordingClock = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _recordingClock.Tick += RecordingClockTick;

        var attachMenu = new ContextMenu();
        foreach (var (label, pick) in new (string, Action)[]
        {
            ("Photo or video…", AttachMedia), ("File…", AttachFile), ("Location…", AttachLocation), ("Contact…", AttachContact),
        })
        {
            var item = new MenuItem { Header = label };
            item.Click += (_, _) => pick();
            attachMenu.Items.Add(item);
        }
        attachMenu.Closed += AttachClick;
        // The lambda needs the button itself as the menu's anchor. It only runs on a click, after
        // the assignment below.
        Button attach = null!;
        attach = Ui.IconButton("\uE723", "Attach", () =>
        {
            Chat.WarmUp(_target, WarmUp.Reason.Attach);
            attachMenu.PlacementTarget = attach;
            attachMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            attachMenu.IsOpen = true;
        });
        _send = Ui.IconButton("\uE724", "Send (Enter)", SendMenuClick);
        _mic = Ui.IconButton("\uE720", "Record a voice note", StartRecording);
        _composer = new Grid { Margin = new Thickness(10, 8, 10, 10) };
        _composer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _composer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _composer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        attach.VerticalAlignment = VerticalAlignment.Bottom;
        _composer.Children.Add(attach);
        Grid.SetColumn(_draft, 1);
        _composer.Children.Add(_draft);
        Grid.SetColumn(_recordingStrip, 1);
        _composer.Children.Add(_recordingStrip);
        // Send and mic share one cell; UpdateComposerButtons shows exactly one of them.
        var sendOrRecord = new Grid { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(4, 0, 0, 0) };
        sendOrRecord.Children.Add(_send);
        sendOrRecord.Children.Add(_mic);
        Grid.SetColumn(sendOrRecord, 2);
        _composer.Children.Add(sendOrRecord);

        _blockedText = Ui.Text("", "Body", Ui.Brush("Secondary"), 13);
        _blockedText.VerticalAlignment = VerticalAlignment.Center;
        var unblock = Ui.Button("Unblock", UnblockClick, "ProminentButton");
        var blocked = new DockPanel();
        DockPanel.SetDock(unblock, Dock.Right);
        blocked.Children.Add(unblock);
        blocked.Children.Add(_blockedText);
        _blockedBar = new Border { Padding = new Thickness(16, 10, 12, 10), Child = blocked, Visibility = Visibility.Collapsed };

        _cannotSend = Ui.Text("", "Caption", Ui.Brush("Secondary"));
        _cannotSend.TextWrapping = TextWrapping.Wrap;
        _cannotSend.TextAlignment = TextAlignment.Center;
        _cannotSend.Margin = new Thickness(24, 12, 24, 12);

        _selectCount = Ui.Text("", "Body", size: 13);
        _selectCount.VerticalAlignment = VerticalAlignment.Center;
        _selectCount.Margin = new Thickness(8, 0, 0, 0);
        _starSelected = Ui.Button("Star", StarSelected, "PlainButton");
        _selectBar = new DockPanel { Margin = new Thickness(10, 8, 10, 8), Visibility = Visibility.Collapsed };
        foreach (var button in new[]
        {
            Ui.Button("Delete…", DeleteSelected, "PlainButton"), Ui.Button("Copy", CopySelected, "PlainButton"),
            _starSelected, Ui.Button("Forward…", ForwardSelected, "PlainButton"),
        })
        {
            // Right-docked items stack inward in the order added, so Delete ends up at the far
            // right, then Copy, Star and Forward.
            DockPanel.SetDock(button, Dock.Right);
            _selectBar.Children.Add(button);
        }
        var stopSelecting = Ui.Button("Cancel", StopSelecting, "PlainButton");
        DockPanel.SetDock(stopSelecting, Dock.Left);
        _selectBar.Children.Add(stopSelecting);
        // Added last, the count fills the space between Cancel and the buttons.
        _selectBar.Children.Add(_selectCount);

        var bottom = new StackPanel();
        // The order here sets the top-to-bottom order of the bottom bar.
        foreach (var part in new UIElement[] { _quoteBar, _composer, _blockedBar, _cannotSend, _selectBar }) bottom.Children.Add(part);
        Place(new Border { BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(0, 1, 0, 0), Child = bottom }, 4);

        _buzzToastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Buzz.ToastMs) };
        _buzzToastTimer.Tick += BuzzToastTick;
        _detailTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _detailTimer.Tick += DetailTimerTick;
        // The click sorter and its timer share one interval, so a single click is settled only
        // after a double click can no longer come.
        _clicks = new BubbleClick(DoubleClickMs);
        _clickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(DoubleClickMs) };
        _clickTimer.Tick += ClickTimerTick;

        AllowDrop = true;
        DragEnter += RootDragEnter;
        DragLeave += RootDragLeave;
        Drop += RootDrop;
        KeyDown += ChatKeys;
        // The list is copied first, so an updater that changes _voiceUpdaters (a redraw) doesn't
        // break the loop.
        _voiceChanged = () => { foreach (var update in _voiceUpdaters.ToList()) update(); };
        // The delegate is kept in a field so Leave can unsubscribe the same instance.
        VoicePlayer.Changed += _voiceChanged;

        // The chat is open: read receipts, presence and read-on-arrival follow it until Leave.
        Chat.ActiveConversation = target.Conversation;
        // The first Refresh runs with this chat already set as active.
        Refresh();
        UpdateComposerButtons();
        // The draft can only take keyboard focus once the page is loaded.
        Loaded += (_, _) => _draft.Focus();

        void Place(UIElement element, int row)
        {
            SetRow(element, row);
            Children.Add(element);
        }

        static Button Glyph(string glyph, string tip)
        {
            var b = new Button { Content = Ui.Icon(glyph, 12), Style = Ui.Res<Style>("IconButton"), ToolTip = tip, Padding = new Thickness(8) };
            AutomationProperties.SetName(b, tip);
            return b;
        }
    }

    /// <summary>Draws what changed since the last draw: the header always, the thread when the store or a transfer moved.</summary>
    public void Refresh()
    {
        // A group shows the name from its chain's latest entry, falling back to the name the page
        // was opened with.
        _title.Text = _target.GroupId is { } g && Chat.Groups.TryGetValue(g, out var chain) ? chain.Latest.Name : _target.Name;
        _subtitle.Text = ReachText();
        var revision = Chat.Revision;
        // Progress counts in twentieths, so a transfer redraws its bubble every 5 % and not on every chunk.
        var transfers = string.Join(",", Chat.Transfers.OrderBy(t => t.Key, StringComparer.Ordinal).Select(t => $"{t.Key}:{(int)(t.Value * 20)}"))
            + "|" + string.Join(",", Chat.FileRings.Values) + "|" + string.Join(",", Chat.UnavailableFiles);
        // _shown being null means nothing is drawn yet. Otherwise the thread is rebuilt only when
        // the store's revision or the transfer string changed.
        if (_shown == null || revision != _shownRevision || transfers != _shownTransfers)
        {
            // With _showAll the page size passed is 0; otherwise the latest PageSize messages are
            // asked for.
            var (messages, more) = Chat.Messages(_target, _showAll ? 0 : PageSize);
            Render(messages, more, revision, transfers);
        }
        UpdateBars();
        ShowBuzzButton();
    }

    private void SendBuzz()
    {
        _buzzSent = Rules.NowMs();
        Chat.SendBuzz(_target);
        // The clock ticks each second so the button's countdown runs even when nothing else
        // refreshes the page.
        _buzzClock.Start();
        ShowBuzzButton();
    }

    /// <summary>The buzz button: open while the chat may buzz, and while the wait runs it says how long.</summary>
    private void ShowBuzzButton()
    {
        var seconds = Buzz.Countdown(_buzzSent, Rules.NowMs());
        // Once the wait is over the clock stops. Refresh also calls this, so stopping an already
        // stopped clock must be harmless.
        if (seconds == 0) _buzzClock.Stop();
        _buzz.Content = seconds > 0 ? Buzz.Wait(seconds) : "Buzz";
        // The button is enabled only when the wait has run out and the chat allows a buzz.
        _buzz.IsEnabled = seconds == 0 && Chat.CanBuzz(_target);
    }

    /// <summary>The user went elsewhere: the chat is no longer open, and nothing here keeps running.</summary>
    public void Leave()
    {
        // Only clear the active conversation if it is still this one; a newly opened page sets its
        // own in its constructor.
        if (Chat.ActiveConversation == _target.Conversation) Chat.ActiveConversation = null;
        VoicePlayer.Changed -= _voiceChanged;
        // A recording in progress is discarded, not sent.
        CancelRecording();
        _buzzToastTimer.Stop();
        _buzzClock.Stop();
        _detailTimer.Stop();
        _clickTimer.Stop();
        CloseReactions();
    }

    /// <summary>A buzz arrived in this open chat: the page shakes.</summary>
    public void Shake()
    {
        var shift = new TranslateTransform();
        RenderTransform = shift;
        // 50 ms each way, reversed and repeated 3 times, is a 300 ms shake. FillBehavior.Stop puts
        // the page back at 0 afterwards.
        shift.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-8, 8, TimeSpan.FromMilliseconds(50))
        {
            AutoReverse = true, RepeatBehavior = new RepeatBehavior(3), FillBehavior = FillBehavior.Stop,
        });
    }

    public void ShowBuzz(string name)
    {
        _buzzToastText.Text = Buzz.BuzzedYou(name);
        _buzzToast.Visibility = Visibility.Visible;
        // Stopping first restarts the interval, so a second buzz keeps the note up for the full
        // time.
        _buzzToastTimer.Stop();
        _buzzToastTimer.Start();
    }

    // ----------------------------------------------------------- search

    public void StartSearch()
    {
        _searchBar.Visibility = Visibility.Visible;
        _searchField.Focus();
        _searchField.SelectAll();
    }

    /// <summary>
    /// Runs the query over the whole chat. New text lands on the newest hit (and goes there when
    /// <paramref name="jumpToHit"/>); a redraw keeps the hit being looked at.
    /// </summary>
    private void UpdateSearch(bool updateText, bool jumpToHit)
    {
        var hit = SearchHit;
        var query = _searchField.Text;
        // A query of only spaces counts as no search.
        _searching = query.Trim().Length > 0;
        _searchResults = _searching ? ChatSearch.Results(query, Chat.Messages(_target)) : [];
        // The hit being looked at is kept only on a redraw, not on new text. A lost or missing hit
        // falls back to the newest, the last index. With no results the index is −1.
        var kept = updateText || hit == null ? -1 : _searchResults.IndexOf(hit);
        _searchIndex = kept >= 0 ? kept : _searchResults.Count - 1;
        _searchCount.Text = !_searching ? "" : _searchResults.Count == 0 ? "No results" : $"{_searchIndex + 1} of {_searchResults.Count}";
        if (!jumpToHit) return;
        if (SearchHit is { } id) JumpTo(id, keep: true);
        else Tint(null);
    }

    /// <summary>The next (1) or previous (−1) hit, round the ends.</summary>
    private void StepSearch(int delta)
    {
        if (_searchResults.Count == 0) return;
        // Adding Count keeps the left side non-negative, because C#'s % keeps the dividend's sign.
        // With 5 hits at index 0, stepping back gives (0 − 1 + 5) % 5 = 4.
        _searchIndex = (_searchIndex + delta + _searchResults.Count) % _searchResults.Count;
        _searchCount.Text = $"{_searchIndex + 1} of {_searchResults.Count}";
        JumpTo(_searchResults[_searchIndex], keep: true);
    }

    private void CloseSearch()
    {
        _searchField.Text = "";
        _searching = false;
        _searchResults = [];
        _searchBar.Visibility = Visibility.Collapsed;
        Tint(null);
        _draft.Focus();
    }

    /// <summary>Highlights the row of <paramref name="id"/> (the search hit) until another is; selected rows stay highlighted.</summary>
    private void Tint(string? id)
    {
        // All rows are cleared before any is tinted, so the previous hit loses its highlight.
        foreach (var row in _rows.Values) row.Background = Brushes.Transparent;
        foreach (var (key, row) in _rows)
            if (key == id || _selected.Contains(key)) row.Background = Ui.Brush("Selection");
    }

    // ----------------------------------------------------------- composer

    private void Send()
    {
        var text = _draft.Text;
        // Only a whitespace-only draft is refused; the text is sent as typed, untrimmed.
        if (text.Trim().Length == 0 || !Chat.CanSend(_target)) return;
        // An edit replaces an existing message and ignores any reply quote.
        if (_editing is { } edited) Chat.EditMessage(edited, text);
        else Chat.Send(text, _target, _replyTo);
        CancelReply();
        _draft.Text = "";
    }

    private void UpdateComposerButtons()
    {
        // A running recording counts as something to send, so Send replaces the mic while it runs.
        var sends = _recorder != null || _draft.Text.Trim().Length > 0;
        _send.Visibility = sends ? Visibility.Visible : Visibility.Collapsed;
        _mic.Visibility = sends ? Visibility.Collapsed : Visibility.Visible;
    }

    private void StartRecording()
    {
        if (_recorder != null || !Chat.CanSend(_target)) return;
        VoiceRecorder? recorder = null;
        try
        {
            recorder = new VoiceRecorder();
            recorder.Start();
        }
        catch (Exception error)
        {
            // If Start fails, the recorder never reaches _recorder, and the composer stays in
            // typing mode.
            recorder?.Dispose();
            Log.Error("Voice", "Couldn't start recording", error);
            _shell.ShowNotice("Couldn't record: no microphone could be used.");
            return;
        }
        _recorder = recorder;
        Chat.WarmUp(_target, WarmUp.Reason.Voice);
        recorder.Level += level => _recordingLevel.Value = level;
        _recordingTime.Text = VoiceNotes.Clock(0);
        _recordingLevel.Value = 0;
        _recordingStrip.Visibility = Visibility.Visible;
        _draft.Visibility = Visibility.Collapsed;
        _recordingClock.Start();
        UpdateComposerButtons();
    }

    /// <summary>Stops the recording and sends it as a voice note to the chat it was recorded in.</summary>
    private async void FinishRecording()
    {
        // The field is cleared before the await, so a second finish or a cancel meanwhile finds
        // nothing to stop.
        if (_recorder is not { } recorder) return;
        _recorder = null;
        RecordingEnded();
        // The target is captured here, so the note goes to the chat it was recorded in.
        var target = _target;
        try
        {
            if (await recorder.StopAsync() is { } note) Chat.SendVoiceNote(note.Path, note.DurationMs, note.Amplitudes, target);
            else _shell.ShowNotice("The voice note wasn't sent: it was under a second, or couldn't be saved.");
        }
        catch (Exception error) { Log.Error("Voice", "Couldn't finish a voice note", error); }
        finally { recorder.Dispose(); }
    }

    private void CancelRecording()
    {
        if (_recorder is not { } recorder) return;
        _recorder = null;
        recorder.Cancel();
        recorder.Dispose();
        RecordingEnded();
    }

    private void RecordingEnded()
    {
        _recordingClock.Stop();
        _recordingStrip.Visibility = Visibility.Collapsed;
        _draft.Visibility = Visibility.Visible;
        UpdateComposerButtons();
    }

    private void PickFiles(bool media)
    {
        var dialog = new OpenFileDialog
        {
            Multiselect = true,
            Title = media ? "Send photos or videos" : "Send files",
            Filter = media
                ? "Photos and videos|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.webp;*.heic;*.mp4;*.mov;*.m4v;*.avi;*.wmv|All files|*.*"
                : "All files|*.*",
        };
        // ShowDialog returns true only when the user confirmed a choice.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) SendPicked(dialog.FileNames);
    }

    private void ShowInfo() => _shell.ShowInfo(_target);

    // ----------------------------------------------------------- bubbles

    /// <summary>A voice note: play or pause, its wave filling in as it plays, the clock, and the speed while playing.</summary>
    private FrameworkElement VoiceBubble(StoredMessage m, FileAttachment file, VoiceNote voice, string? path, Brush ink)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, MinWidth = 220 };
        var glyph = Ui.Icon("\uE768", 16, ink);
        var play = new Button
        {
            Style = Ui.Res<Style>("PlainButton"), Content = glyph, Width = 36, Height = 36, IsEnabled = path != null,
            ToolTip = path != null ? "Play" : "Not here yet",
        };
        AutomationProperties.SetName(play, "Play voice note");
        // The playable file is looked up again on each click, not taken from the path known when
        // the bubble was drawn.
        play.Click += (_, _) => { if (Chat.OpenableFile(file) is { } playable) VoicePlayer.Toggle(playable); };
        row.Children.Add(play);
        var bars = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 8, 0) };
        foreach (var level in voice.Wave)
            bars.Children.Add(new Border
            {
                Width = 2, Height = 3 + level / 255d * 21, Margin = new Thickness(0, 0, 1, 0), CornerRadius = new CornerRadius(1),
                Background = ink, VerticalAlignment = VerticalAlignment.Center,
            });
        row.Children.Add(bars);
        var clock = new TextBlock { Text = VoiceNotes.Clock(voice.Duration), Foreground = ink, Opacity = 0.8, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(clock);
        var speed = Ui.Button(VoicePlayer.SpeedLabel, VoicePlayer.NextSpeed, "PlainButton");
        speed.Margin = new Thickness(6, 0, 0, 0);
        speed.Visibility = Visibility.Collapsed;
        row.Children.Add(speed);
        _voiceUpdaters.Add(() =>
        {
            // The player holds the named copy, which lives in a folder named by the file's hash.
            var on = VoicePlayer.Current is { } current && current.Contains(file.Sha256, StringComparison.OrdinalIgnoreCase);
            var done = on ? VoicePlayer.Progress : 0;
            glyph.Text = on && VoicePlayer.IsPlaying ? "\uE769" : "\uE768";
            for (var i = 0; i < bars.Children.Count; i++)
                bars.Children[i].Opacity = on && (i + 0.5) / bars.Children.Count > done ? 0.45 : 1;
            clock.Text = VoiceNotes.Clock(on ? (long)(voice.Duration * done) : voice.Duration);
            speed.Content = VoicePlayer.SpeedLabel;
            speed.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        });
        // Run once now, so a bubble drawn during playback shows the player's state straight away.
        _voiceUpdaters[^1]();
        return row;
    }

    private static void OpenMaps(LocationMessage place)
    {
        // With UseShellExecute the link opens in the system's default handler. Failures are
        // logged, not shown.
        try { Process.Start(new ProcessStartInfo(place.Url) { UseShellExecute = true }); }
        catch (Exception error) { Log.Error("Maps", "Couldn't open the map", error); }
    }
}
