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

namespace Soltetor.App.Views;

/// The whole interface after the profile screen: a sidebar of conversations and
/// nearby people, and a detail pane that shows whichever one is picked.
///
/// It subscribes to the services and rebuilds in response, so messages arriving
/// while this is on screen show up without anyone asking, and a message arriving
/// in a conversation that isn't open lands badged. It holds only *view* state —
/// the service holds the rest.
public sealed partial class ShellView : Grid
{
    /// This view's command for the refresh shortcut.
    public static readonly RoutedCommand RefreshCommand = new("Refresh", typeof(ShellView));
    private readonly AppServices _app;
    private ChatService Chat => _app.Chat;
    private NearbyService Nearby => _app.Nearby;
    private Soltetor.Core.Identity.Profile _profile;
    private readonly ListBox _list = new();
    private readonly TextBox _search;
    private readonly ContentControl _detail = new();
    private readonly Avatar _myAvatar = new() { Size = 30 };
    private readonly TextBlock _myName = new() { FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _myStatus = Ui.Text("", "Caption", wrap: true);
    private readonly ContentControl _sharedCount = new()
    {
        IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Top, Margin = new(30, -6, 0, 0),
    };
    private readonly Border _statusDot = new()
    {
        Width = 11, Height = 11, CornerRadius = new(5.5),
        BorderBrush = Ui.Brush("PlainBackground"), BorderThickness = new(2),
    };
    ListBoxItem _filtersItem = null!;
    private Item? _selection;
    private FrameworkElement? _page;
    /// Set while the detail pane shows a page from `ShowRequest`.
    private bool _showingRequest;
    /// Set while `RebuildList` rearranges `_list`, so the selection changes that
    /// causes are ignored.
    bool _refreshing;
    ChatFilter.Kind _filter;
    readonly Dictionary<ChatFilter.Kind, (Button button, Border pill, TextBlock label)> _chips = new();
    /// Chats the user marked unread, by `PeerId`, kept in the settings rather than the service.
    private readonly UnreadMarks _marks;
    private readonly Button _refreshButton;
    private readonly System.Windows.Media.RotateTransform _refreshSpin = new();
    private readonly Border _notice;
    private readonly TextBlock _noticeText = new() { Foreground = Ui.Brush("Ink"), FontSize = 13, TextWrapping = TextWrapping.Wrap };
    private readonly System.Windows.Threading.DispatcherTimer _noticeTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly List<Action> _unsubscribe = new();

    /// Set once `TearDown` has run, so a second call only hands back the state.
    private bool _tornDown;

    /// What `TearDown` hands back and `Restore` puts back: the selection and an
    /// open chat's composer.
    public sealed record State(Item? Selection, ChatPage.Composer? Composer);
    /// Rows by key, with the state each was built from.
    private readonly Dictionary<string, (ListBoxItem row, string state)> _rowCache = new();

    public ShellView(AppServices app)
    {
        _app = app;
        // This view is built only once the account is Ready. The cast throws on any other state.
        _profile = ((Account.State.Ready)app.Account.Current).Profile;
        var settings = Soltetor.Core.Chat.Settings.Open(app.DataDir);
        // Manual unread marks are stored under "markedUnread" in the settings file, not in the
        // chat service.
        _marks = new UnreadMarks(
            load: () => settings.Get<System.Collections.Generic.List<string>>("markedUnread"),
            save: list => settings.Set("markedUnread", list));
        ColumnDefinitions.Add(new() { Width = new(300) });
        ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });

        var sidebar = new DockPanel { Background = Ui.Brush("PlainBackground") };

        var top = new DockPanel { Margin = new(14, 10, 10, 0) };
        _myName.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        var icons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        icons.Children.Add(Ui.IconButton("\uE70F", "New Chat", NewChat, 18));
        icons.Children.Add(Ui.IconButton("\uE734", "Starred Messages", () => Select(new Item.Starred()), 18));
        icons.Children.Add(Ui.IconButton("\uE713", "Settings", () => Select(new Item.Settings()), 18));
        var mineHolder = new Grid { Width = 30, Height = 30 };
        mineHolder.Children.Add(_myAvatar);
        _statusDot.HorizontalAlignment = HorizontalAlignment.Right;
        _statusDot.VerticalAlignment = VerticalAlignment.Bottom;
        _statusDot.Margin = new(0, 0, -2, -2);
        mineHolder.Children.Add(_statusDot);
        var mine = new Button
        {
            Style = Ui.Res<Style>("PlainButton"), Padding = new(3),
            Margin = new(4, 0, 0, 0), Content = mineHolder, VerticalAlignment = VerticalAlignment.Center,
        };
        // The tooltip is bound to the status text, so it follows what Refresh writes there.
        mine.SetBinding(ToolTipProperty, new System.Windows.Data.Binding("Text") { Source = _myStatus, StringFormat = "Your profile and settings · {0}" });
        AutomationProperties.SetName(mine, "Your profile and settings");
        mine.Click += (_, _) => Select(new Item.Settings());
        icons.Children.Add(mine);
        DockPanel.SetDock(icons, Dock.Right);
        top.Children.Add(icons);

        var brand = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        brand.Children.Add(new Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/soltetor-icon.png")),
            Width = 24, Height = 24, VerticalAlignment = VerticalAlignment.Center,
        });
        var brandText = new TextBlock
        {
            Text = "Real Soltetor", FontSize = 15, FontWeight = FontWeights.SemiBold,
            Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        brandText.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        brand.Children.Add(brandText);
        top.Children.Add(brand);
        DockPanel.SetDock(top, Dock.Top);
        sidebar.Children.Add(top);

        var searchHost = new Grid { Margin = new(12, 12, 12, 0) };
        _search = Ui.Field("Search people and messages");
        _search.Background = Ui.Brush("Panel");
        _search.FontSize = 13;
        _search.Height = 36;
        _search.Padding = new(30, 0, 10, 0);
        _search.VerticalContentAlignment = VerticalAlignment.Center;
        // Every keystroke redraws. Cached rows keep that to the rows whose content changed.
        _search.TextChanged += (_, _) => Refresh();
        searchHost.Children.Add(_search);
        var glass = Ui.Icon("\uE721", 14, Ui.Brush("Secondary"));
        glass.HorizontalAlignment = HorizontalAlignment.Left;
        glass.Margin = new(12, 0, 0, 0);
        // The glass ignores clicks, so they go through to the text box beneath it.
        glass.IsHitTestVisible = false;
        searchHost.Children.Add(glass);
        DockPanel.SetDock(searchHost, Dock.Top);
        sidebar.Children.Add(searchHost);

        // Sidebar chips. The chosen filter is remembered.
        _filter = ChatFilter.Parse(Soltetor.Core.Chat.Settings.Open(app.DataDir).Get<string>("chatFilter"));
        var chips = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(12, 10, 12, 2) };
        foreach (var kind in ChatFilter.All) chips.Children.Add(Chip(kind));
        // A bare ContentPresenter template drops the item chrome, so the chips row never shows a
        // selection or hover highlight.
        _filtersItem = new ListBoxItem { Content = chips, Focusable = false, Template = new(typeof(ListBoxItem)) { VisualTree = new(typeof(ContentPresenter)) } };
        _filtersItem.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (e.OriginalSource is not DependencyObject d || FindButton(d) == null) e.Handled = true;
        };

        var quick = new System.Windows.Controls.Primitives.UniformGrid
        {
            Columns = 3, Margin = new(8, 10, 8, 6),
        };
        quick.Children.Add(QuickAction("\uE716", "Group", NewGroup));
        quick.Children.Add(QuickAction("\uE77B", "Contacts", () => Select(new Item.Contacts())));
        quick.Children.Add(QuickAction("\uE8B7", "Shared", () => Select(new Item.Shared()), _sharedCount));
        DockPanel.SetDock(quick, Dock.Top);
        sidebar.Children.Add(quick);

        _list.Style = Ui.Res<Style>("PlainList");
        // Only rows tagged with an Item open a page. fromList keeps Select from refreshing and
        // rearranging the list in the middle of its own selection change.
        _list.SelectionChanged += (_, _) => { if (_refreshing) return; if (_list.SelectedItem is ListBoxItem i && i.Tag is Item tag) Select(tag, fromList: true); };
        // Scrolls by pixels rather than whole rows, since the rows differ in height.
        System.Windows.Controls.VirtualizingPanel.SetScrollUnit(_list, System.Windows.Controls.ScrollUnit.Pixel);
        sidebar.Children.Add(_list);

        Children.Add(sidebar);

        // The divider runs the whole window height, between the sidebar and the detail pane.
        Children.Add(new Border { Width = 1, Background = Ui.Brush("Separator"), HorizontalAlignment = HorizontalAlignment.Right });

        // Must be built before the first Refresh below, because RebuildList puts this button into
        // the chats header.
        _refreshButton = RefreshButton();
        _notice = new()
        {
            Background = Ui.Brush("Raise"), BorderBrush = Ui.Brush("Line"), BorderThickness = new(1), CornerRadius = new(12),
            Padding = new(14, 10, 14, 10), Margin = new(14, 0, 15, 14),
            VerticalAlignment = VerticalAlignment.Bottom, Child = _noticeText, Visibility = Visibility.Collapsed, IsHitTestVisible = false,
        };
        // Assistive technology otherwise never hears the notice.
        AutomationProperties.SetLiveSetting(_notice, System.Windows.Automation.AutomationLiveSetting.Assertive);
        // One-shot: the first tick stops the timer and hides the notice.
        _noticeTimer.Tick += (_, _) => { _noticeTimer.Stop(); _notice.Visibility = Visibility.Collapsed; };
        Children.Add(_notice);

        // F5 refreshes. The bindings go on the window while this view is loaded
        // and come off again on Unloaded, so they don't outlive the view.
        var refreshBinding = new CommandBinding(RefreshCommand, (_, _) => RefreshNow());
        var refreshKey = new KeyBinding(RefreshCommand, new KeyGesture(Key.F5));
        System.Windows.Window? boundWindow = null;
        Loaded += (_, _) =>
        {
            var window = System.Windows.Window.GetWindow(this);
            // Loaded can fire more than once. The Contains check keeps a second load from adding
            // the bindings twice.
            if (window == null || window.CommandBindings.Contains(refreshBinding)) return;
            window.CommandBindings.Add(refreshBinding);
            window.InputBindings.Add(refreshKey);
            boundWindow = window;
        };
        Unloaded += (_, _) =>
        {
            // Uses the window that was bound, because GetWindow may no longer find it once the
            // view is unloaded.
            var window = boundWindow;
            if (window == null) return;
            window.CommandBindings.Remove(refreshBinding);
            window.InputBindings.Remove(refreshKey);
            boundWindow = null;
        };

        Grid.SetColumn(_detail, 1);
        Children.Add(_detail);

        // Holds the services in locals so each remove closure detaches from the same instance it
        // was added to.
        var chat = Chat; var nearby = Nearby;
        // The handler is created once and passed to both add and remove, so TearDown removes the
        // exact delegate that was added.
        void Subscribe<T>(T handler, Action<T> add, Action<T> remove) { add(handler); _unsubscribe.Add(() => remove(handler)); }
        // Service events are marshalled onto the UI thread and queued there rather than run inside
        // the raising call.
        Subscribe(new System.Action(() => Dispatcher.BeginInvoke((Action)Refresh)), h => chat.Changed += h, h => chat.Changed -= h);
        Subscribe(new System.Action(() => Dispatcher.BeginInvoke((Action)Refresh)), h => nearby.Changed += h, h => nearby.Changed -= h);
        Subscribe(new System.Action<DropView>(drop => Dispatcher.BeginInvoke((Action)(() => AskAboutDrop(drop)))), h => chat.DropOffered += h, h => chat.DropOffered -= h);
        // An accepted request opens its conversation.
        Subscribe(new System.Action<ChatTarget>(target => Dispatcher.BeginInvoke((Action)(() => Select(new Item.Chat(target.Conversation))))), h => chat.RequestAccepted += h, h => chat.RequestAccepted -= h);
        Subscribe(new System.Action<Alert>(alert => Dispatcher.BeginInvoke((Action)(() => ShowAlert(alert)))), h => chat.Notify += h, h => chat.Notify -= h);
        Subscribe(new System.Action<string>(callId => Dispatcher.BeginInvoke((Action)(() => Toasts.Remove(callId, "call")))), h => chat.CallEnded += h, h => chat.CallEnded -= h);
        // Everything lands on the UI thread, like every other event here.
        Subscribe(new System.Action<string>(text => Dispatcher.BeginInvoke((Action)(() => ShowNotice(text)))), h => chat.Notice += h, h => chat.Notice -= h);
        // Messages read elsewhere clear the manual mark. The list redraws only when a mark was
        // actually removed.
        Subscribe(new System.Action<string>(conversation => Dispatcher.BeginInvoke((Action)(() => { if (_marks.Clear(conversation)) Refresh(); }))), h => chat.ReadNewMessages += h, h => chat.ReadNewMessages -= h);
        Subscribe(new System.Action<SoltetorId, string>((peer, name) => Dispatcher.BeginInvoke((Action)(() =>
        {
            // Open: it happens where the user already is. Anywhere else: a notification.
            if (_page is ChatPage open && open.Conversation == peer.Raw)
            {
                open.Shake();
                open.ShowBuzz(name);
                BuzzSound.Play();
            }
            else ShowAlert(new(global::Soltetor.Core.Chat.Buzz.NotificationTitle(name), "Tap to open the chat", peer.Raw, null, true, false, null));
        }))), h => chat.Buzzed += h, h => chat.Buzzed -= h);

        // ProfileChanged fills in the name and avatar, then Refresh builds the list. With no
        // selection, ShowPage shows the radar.
        ProfileChanged(_profile);
        Refresh();
        ShowPage();
    }

    /// Shows a notification, with its content hidden while the app is locked or
    /// the settings ask for it.
    private void ShowAlert(Alert alert)
    {
        // Content is hidden while the lock is on or the setting asks for it. Both the hidden and
        // original alerts are handed on.
        var hide = _app.Lock.IsOn || Soltetor.Core.Chat.Settings.HideNotificationContent(_app.DataDir);
        App.Notify(hide ? LockRule.Hide(alert) : alert, alert, hide, _app.Lock.IsOn);
        if (alert.IsBuzz) BuzzSound.Play();
    }

    /// Stops the page and the service subscriptions. A second call only hands
    /// back the state.
    public State TearDown()
    {
        // Captured before the torn-down check, so a repeat call still returns the current
        // selection and draft.
        var state = new State(_selection, (_page as ChatPage)?.ComposerState());
        if (_tornDown) return state;
        _tornDown = true;

        // Open pages are told to leave before the subscriptions go.
        if (_page is ChatPage page) page.Leave();
        if (_page is FolderPage folder) folder.Leave();
        foreach (var unsubscribe in _unsubscribe) unsubscribe();
        _unsubscribe.Clear();
        _noticeTimer.Stop();
        return state;
    }

    /// Puts the pane back from a `State`. Restores the draft only while the
    /// same chat is open.
    public void Restore(State state)
    {
        // A null selection restores nothing, and the radar stays.
        if (state.Selection == null) return;
        Select(state.Selection, fromList: false);
        // The draft is put back only when the restored page is a chat for the same conversation.
        if (state.Composer is { } composer && _page is ChatPage current
            && current.Conversation == composer.Conversation)
            current.RestoreComposer(composer);
    }

    public void ProfileChanged(Soltetor.Core.Identity.Profile profile)
    {
        _profile = profile;
        _myName.Text = profile.DisplayName;
        _myAvatar.NameText = profile.DisplayName;
        _myAvatar.Photo = profile.Photo != null ? Chat.Content.File(profile.Photo) : null;
        // Settings' own avatar shows the photo and the name — rebuild it when those change.
        if (_page is SettingsPage) ShowPage();
        Refresh();
    }

    private static FrameworkElement QuickAction(string glyph, string title, Action onClick,
        System.Windows.UIElement? count = null)
    {
        var column = new StackPanel();
        var icon = new Grid();
        icon.Children.Add(Ui.Icon(glyph, 17, Ui.Brush("Mute")));
        if (count != null) icon.Children.Add(count);
        column.Children.Add(icon);
        column.Children.Add(new TextBlock
        {
            Text = title, FontSize = 11, FontWeight = FontWeights.Medium,
            Foreground = Ui.Brush("Mute"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 3, 0, 0),
        });
        var button = new Button
        {
            Style = Ui.Res<Style>("PlainButton"), Content = column, Padding = new(4, 6, 4, 4),
        };
        AutomationProperties.SetName(button, title);
        button.Click += (_, _) => onClick();
        return button;
    }
    // MARK: Filter chips

    private Button Chip(ChatFilter.Kind kind)
    {
        var label = new TextBlock
        {
            Text = ChatFilter.Title(kind), FontSize = 12.5, FontWeight = FontWeights.Medium,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var pill = new Border
        {
            CornerRadius = new(15), Height = 30, Padding = new(12, 0, 12, 0),
            BorderThickness = new(1), Child = label,
        };
        var button = new Button
        {
            Style = Ui.Res<Style>("PlainButton"), Content = pill,
            Padding = new(0), Margin = new(0, 0, 6, 0),
        };
        AutomationProperties.SetName(button, ChatFilter.Title(kind));
        button.Click += (_, _) => SetFilter(kind);
        _chips[kind] = (button, pill, label);
        return button;
    }

    private void SetFilter(ChatFilter.Kind kind)
    {
        // Picking the current filter again writes no settings and rebuilds nothing.
        if (_filter == kind) return;
        _filter = kind;
        Soltetor.Core.Chat.Settings.Open(_app.DataDir).Set("chatFilter", ChatFilter.Wire(kind));
        // Only the list depends on the filter, so the page and the status area are left alone.
        RebuildList();
    }

    private void UpdateChips()
    {
        // The count passed to the chip titles takes in the requests count and the manual marks.
        var unread = ChatFilter.UnreadChats(Chat.Conversations, Chat.Requests.Count, _marks.Marked);
        foreach (var (kind, (button, pill, label)) in _chips)
        {
            var selected = kind == _filter;
            label.Text = ChatFilter.ChipTitle(kind, unread);
            // Selected state is a themed pair, so contrast is checked per
            // theme without a second set of overrides. Kept as resource
            // references, not sampled colours: the value has to follow a
            // theme switch after startup.
            label.SetResourceReference(TextBlock.ForegroundProperty,
                selected ? "ChipSelectedText" : "Ink");
            pill.SetResourceReference(Border.BackgroundProperty, selected ? "ChipSelected" : "Raise");
            pill.SetResourceReference(Border.BorderBrushProperty, selected ? "ChipSelected" : "Line");
            AutomationProperties.SetName(button, label.Text + (selected ? ", selected" : ""));
        }
    }

    /// Shows the detail page for `item`. Called from a list selection (fromList) or a programmatic
    /// action (select the row in the sidebar to match). `fromList` leaves the list alone so it
    /// doesn't re-enter SelectionChanged.
    public void Select(Item? item, bool fromList = false)
    {
        // Re-picking the current item keeps the existing page. The redraw is queued on the
        // dispatcher, so it runs after the current selection change has finished.
        if (item == _selection && _page != null)
        {
            // Same chat picked again: clear its unread mark anyway.
            if (item is Item.Chat again && _marks.Clear(again.Conversation))
                Dispatcher.BeginInvoke((Action)Refresh);
            return;
        }
        _selection = item;
        // Opening a chat dismisses its toasts.
        if (item is Item.Chat chat) Toasts.RemoveChat(chat.Conversation);
        // Opening a chat reads it, which clears a manual unread mark.
        if (item is Item.Chat read && _marks.Clear(read.Conversation))
            Dispatcher.BeginInvoke((Action)Refresh);
        if (!fromList) Refresh();   // when the row was clicked it's already selected; don't touch the list
        ShowPage();
    }

    private void ShowPage()
    {
        // Any page shown from here replaces a request page, so the flag is reset.
        _showingRequest = false;
        // The outgoing page is left before it is replaced.
        if (_page is ChatPage old) old.Leave();
        if (_page is FolderPage oldFolder) oldFolder.Leave();

        // A chat or info target that can't be resolved, or a person who is no longer visible,
        // shows the radar. A shared folder opens only for a group the service knows; otherwise the
        // shared list is shown.
        _page = _selection switch
        {
            Item.Chat chat when Target(chat.Conversation) is { } target => new ChatPage(target, _app, this),
            Item.Person person => Nearby.VisiblePeers.FirstOrDefault(x => x.Id == person.Id) is { } peer
                ? (Chat.CanChat(peer.Id) ? new ChatPage(ChatTarget.Person(peer.Id, peer.DisplayName, peer.PublicKey), _app, this)
                    : Pages.RequestProfile(ChatTarget.Person(peer.Id, peer.DisplayName, peer.PublicKey), Chat, () => SendDrop(peer.Id, peer.DisplayName), this))
                : Radar(),
            Item.Contacts => Pages.Contacts(_app, this),
            Item.Requests => Pages.Requests(Chat, this),
            Item.Archived => Pages.Archived(Chat, this),
            Item.Starred starred => Pages.Starred(Chat, this, starred.Conversation),
            Item.Shared shared => shared.Folder != null && Chat.Groups.ContainsKey(shared.Folder)
                ? new FolderPage(shared.Folder, _app, this) : Pages.Shared(_app, this),
            Item.Settings => new SettingsPage(_app, this),
            Item.Drops => Pages.Drops(Chat),
            Item.Info info when Target(info.Conversation) is { } target => new InfoPage(target, _app, this),
            Item.Media media when Target(media.Conversation) is { } target => InfoPage.Media(target, _app, this),
            _ => Radar(),
        };
        _detail.Content = _page;
    }

    /// Resolves a conversation id to a chat target from the conversations, the archive
    /// and both kinds of request, or from a group the service knows.
    private ChatTarget? Target(string conversation)
    {
        // Conversations, archive, sent requests and received requests are searched in that order,
        // and the first matching PeerId wins.
        if (Chat.Conversations.Concat(Chat.Archived).Concat(Chat.SentRequests).Concat(Chat.Requests).FirstOrDefault(c => c.PeerId == conversation) is { } known)
            return ChatTarget.Of(known);
        // Otherwise a group id taken from the conversation id resolves through the known groups,
        // using the group's latest name.
        var groupId = MessageStore.GroupIdOf(conversation);
        return groupId != null && Chat.Groups.TryGetValue(groupId, out var past)
            ? ChatTarget.Group(groupId, past.Latest.Name)
            : null;
    }
    /// Opens a shared folder, or a conversation — the requests page while it is
    /// still a request — optionally with a draft in its composer.
    public void OpenTarget(string? conversation, string? folder, string? draft = null)
    {
        // A folder takes priority over a conversation.
        if (folder is { } fid) { OpenFolder(fid); return; }
        if (conversation is not { } cid) return;

        // A conversation that is still a request opens the requests page, not the chat.
        Select(Chat.IsRequest(cid) ? new Item.Requests() : new Item.Chat(cid), fromList: false);

        // A draft goes into the composer; it is never sent on arrival.
        if (!string.IsNullOrEmpty(draft) && _page is ChatPage c) c.SetDraft(draft);
    }

    /// The chat target for a conversation id, if any.
    public Soltetor.Core.Chat.ChatTarget? TargetOf(string conversation) => Target(conversation);

    public void OpenChat(ChatTarget target)
    {
        Select(new Item.Chat(target.Conversation));
    }

    public void ShowInfo(ChatTarget target) => Select(new Item.Info(target.Conversation));

    public void ShowMedia(string conversation) => Select(new Item.Media(conversation));

    /// Brings the chat forward with search already open.
    public void OpenChatSearch(string conversation)
    {
        // Select runs first so _page is the new chat page. An unresolvable conversation leaves the
        // radar, and the search call does nothing.
        Select(new Item.Chat(conversation));
        (_page as ChatPage)?.StartSearch();
    }

    /// Clears the selection, which shows the radar.
    public void ShowRadar() => Select(null);

    /// Brings a chat forward and scrolls to a specific message.
    public void OpenChatAt(string conversation, string messageId)
    {
        Select(new Item.Chat(conversation));
        (_page as ChatPage)?.JumpTo(messageId);
    }

    /// An invitation. Opens the chat it names, or its request page when that
    /// person can't be chatted with yet.
    public async void OpenInvite(ContactCard card)
    {
        try
        {
            // Only a StartChatException is handled, and it is only logged. No page changes.
            var target = await Chat.Target(card.Uri);
            if (target.PeerId is { } peer && !Chat.CanChat(peer)) ShowRequest(target);
            else OpenChat(target);
        }
        catch (ChatService.StartChatException e)
        {
            Log.Info("App", "Invite not opened: " + e.Reason);
        }
    }

    public void ShowStarred(string? conversation = null) => Select(new Item.Starred(conversation));

    public void OpenFolder(string g) => Select(new Item.Shared(g));

    public void ShowRequest(ChatTarget target)
    {
        // The selection is cleared so no sidebar row is highlighted. _showingRequest stops Refresh
        // from replacing this page with the radar.
        _selection = null;
        _detail.Content = _page = Pages.RequestProfile(target, Chat, null, this);
        _showingRequest = true;
    }
    private void Refresh()
    {
        // The dot and the status text follow whether this device is visible to nearby people.
        _statusDot.Background = Ui.Brush(Nearby.IsVisible ? "Online" : "Secondary");
        _myStatus.Text = Nearby.IsVisible ? "Open for networking" : "Not open for networking";
        var unseenFolders = Chat.UnseenFolderCount;
        _sharedCount.Content = unseenFolders > 0
            ? Ui.UnseenBadge(unseenFolders,
                unseenFolders == 1 ? "1 folder with new files" : $"{unseenFolders} folders with new files") : null;
        (Window.GetWindow(this) as MainWindow)?.SetBadge(Chat.Badge);
        RebuildList();
        // Also redo whichever page is showing. Chat, folder and info pages refresh
        // themselves; a settings page is left alone; the rest are rebuilt.
        switch (_page)
        {
            case ChatPage chat: chat.Refresh(); break;
            case FolderPage folder: folder.Refresh(); break;
            case InfoPage info: info.Refresh(); break;
            case null: break;
            case { } when _selection is Item.Drops: ShowPage(); break;
            case SettingsPage: break;
            // Pages without their own Refresh are rebuilt, except the settings page and a request
            // page opened through ShowRequest, which stay as they are.
            default: if (_selection is not Item.Settings && !_showingRequest) ShowPage(); break;
        }
    }
}
