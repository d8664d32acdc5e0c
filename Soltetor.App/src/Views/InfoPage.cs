/*
 * Builds a scrollable details page for one person or one group: a header card, a row of action
 * tiles, chat rows, a member list for groups, and a «⋯» menu. Build reads the current state from
 * ChatService (the group chain, the active or archived conversation summary, block status, shared
 * folders) and packs it into an InfoRules.Context. InfoRules then picks which tiles, rows, menu
 * entries and confirmations appear, and this class turns those choices into WPF controls wired to
 * ChatService and ShellView calls. Each group change goes through an async ChatService call, and a
 * false result opens a dialog. The static Media method builds a separate page listing a chat's
 * media and files.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Soltetor.App.Calls;
using Soltetor.App.Controls;
using Soltetor.Core.Chat;
using Soltetor.Core.Group;
using Soltetor.Core.Identity;
using Soltetor.Core.Session;

namespace Soltetor.App.Views;

/// <summary>
/// One person or one group up close — who they are, how to reach them, the media in the
/// conversation, and the few things you can do: <see cref="InfoRules"/> decides all of it.
/// </summary>
public sealed class InfoPage : ContentControl
{
    /// <summary>
    /// Fixed for the life of the page, so every Refresh rebuilds the same person or group. Its
    /// GroupId, PeerId and Conversation decide every lookup Build makes.
    /// </summary>
    private readonly ChatTarget _target;
    private readonly AppServices _app;
    private readonly ShellView _shell;

    /// <summary>
    /// Builds right away, so the page has content before it is first shown.
    /// </summary>
    public InfoPage(ChatTarget target, AppServices app, ShellView shell)
    {
        _target = target;
        _app = app;
        _shell = shell;
        Build();
    }

    private ChatService Chat => _app.Chat;

    // See ChatView.Owner — MainWindow is the fallback, never the normal case.
    private Window Owner => Window.GetWindow(this) ?? Application.Current.MainWindow!;

    /// <summary>
    /// Throws away every control, menu and closure and makes them again, so handlers always capture
    /// the state read by the latest Build.
    /// </summary>
    public void Refresh() => Build();

    private void Build()
    {
        // Refreshed on every conversation change, so hold the reader where it was.
        var scroll = (Content as ScrollViewer)?.VerticalOffset ?? 0;
        // A group target whose chain isn't known locally gets a null chain and is then shown
        // without member or group details.
        var group = _target.GroupId;
        var chain = group != null && Chat.Groups.TryGetValue(group, out var c) ? c : null;
        // Searches active chats first, then archived ones, so an archived chat still supplies its
        // name and archive flag.
        var summary = Chat.Conversations.Concat(Chat.Archived).FirstOrDefault(x => x.PeerId == _target.Conversation);
        // Name precedence is the group's latest name, then the conversation summary, then the name
        // carried by the target.
        var name = chain?.Latest.Name ?? summary?.Name ?? _target.Name;
        // Both flags need my own id. isAdmin also needs my member entry to be marked admin, while
        // isMember only needs an entry to exist. Both are false for person targets and when MyId
        // is null.
        var isAdmin = chain != null && Chat.MyId is { } me && chain.Latest.Member(me)?.IsAdmin == true;
        var isMember = chain != null && Chat.MyId is { } mid && chain.Latest.Member(mid) != null;
        // Only a person target can count as blocked.
        var isBlocked = _target.PeerId is { } pBlocked && _app.Nearby.IsBlocked(pBlocked);
        // For a group, it takes every shared folder of that group. For a person, it takes only
        // folder shares whose group lists that person as a member. Example: a person in two
        // groups, one a folder share, gets one folder. Any other target gets none.
        var folders = (group, _target.PeerId) switch
        {
            (not null, _) => Chat.SharedFolders.Where(f => f.G == group).ToList(),
            (_, { } peer) => Chat.SharedFolders.Where(f => f.IsFolderShare
                && Chat.Groups.TryGetValue(f.G, out var ch) && ch.Latest.Member(peer) != null).ToList(),
            _ => []
        };
        // Positional record, so the argument order must match InfoRules.Context's declaration. The
        // folder count lets InfoRules decide whether the shared-folders row appears.
        var context = new InfoRules.Context(
            group != null,
            isAdmin,
            isMember,
            isBlocked,
            summary?.IsArchived ?? false,
            chain?.IsEnded == true,
            folders.Count);

        // canEdit needs me to be an admin, still a member, and the group not deleted. A person
        // target has no chain, so it is false there.
        var children = new List<UIElement> { Card(name, chain, _target.PeerId, isMember, isAdmin && isMember && chain?.IsEnded != true, isBlocked) };
        // Actions returns null when InfoRules offers no tiles, so no empty grid or its bottom
        // margin is added.
        if (Actions(context) is { } actions)
        {
            children.Add(actions);
        }
        children.Add(ChatSection(context, folders));
        if (chain != null && group != null)
        {
            // Member management uses the same admin, member and not-ended rule as editing the
            // card.
            children.Add(Members(chain, group, isAdmin && isMember && !chain.IsEnded));
        }

        // A plain «⋯» gravity can sit off a wide window, so drop the menu right below it.
        Button? more = null;
        // The button variable is declared first so the click lambda can place the menu under the
        // very button it belongs to. The menu is built fresh on each click from the context this
        // Build captured.
        more = Ui.IconButton("\uE712", "More", () =>
        {
            var menu = Menu(context, name);
            menu.PlacementTarget = more;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }, 17);
        more.VerticalAlignment = VerticalAlignment.Center;
        // The cast relies on Ui.Page returning a ScrollViewer. The next Build reads its offset
        // back through Content as ScrollViewer.
        var content = (ScrollViewer)Ui.Page(group != null ? "Group Info" : "Contact Info", null, more, [.. children]);
        Content = content;

        // A fresh ScrollViewer always starts at 0, so put the reader back where they were.
        content.ScrollToVerticalOffset(scroll);
    }

    // MARK: header

    private FrameworkElement Card(string name, GroupChain? chain, SoltetorId? peer, bool isMember, bool canEdit, bool isBlocked)
    {
        var head = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 22)
        };
        // Centres each header element, gives it a top gap (4 by default) and centres text inside
        // TextBlocks.
        void Add(FrameworkElement e, double top = 4)
        {
            e.HorizontalAlignment = HorizontalAlignment.Center;
            e.Margin = new Thickness(0, top, 0, 0);
            if (e is TextBlock tb)
            {
                tb.TextAlignment = TextAlignment.Center;
            }
            head.Children.Add(e);
        }

        // A null result from Ask means the dialog was cancelled. chain is non-null here because
        // the Edit button that calls this is only added inside the chain != null branch.
        async void EditGroup()
        {
            if (Dialogs.Ask(Owner, "Group name", "Group name", "Rename", chain!.Latest.Name) is not { } newName)
            {
                return;
            }
            // Passes null for the last two arguments and changes only the name. A false result
            // gets a dialog that repeats the 1-to-64-character rule.
            if (!await Chat.UpdateGroup(chain.GroupId, newName, null, null))
            {
                Dialogs.Message(Owner, "Couldn't rename the group", "A name is 1 to 64 characters.");
            }
        }

        // Only a person gets a photo file here. A group avatar is set up through ForGroup just
        // below.
        var avatar = new Avatar { NameText = name, Size = 104, IsGroup = chain != null, Photo = peer is { } pe ? Chat.PhotoFile(pe.Raw) : null };
        if (chain != null)
        {
            avatar.ForGroup(Chat, chain.GroupId);
        }

        // A group becomes a group subject and a person a person subject. A target that is neither
        // gets null, so it has no photo button.
        var subject = chain != null
            ? PhotoSubject.Group(Chat, chain.GroupId, name)
            : peer is { } pr ? PhotoSubject.Person(Chat, pr.Raw, name) : null;
        // Changing the photo needs the same edit rights as renaming, plus ChatService's own
        // CanSetGroupPhoto check.
        var canChangePhoto = chain != null && canEdit && Chat.CanSetGroupPhoto(chain.GroupId);

        if (subject != null && (subject.HasPhoto || canChangePhoto))
        {
            // Someone can change the photo (rather than just view one), so it both shows it
            // and opens a menu with the choices — or just views it, if there's nothing but
            // a picture to look at.
            Button? button = null;
            // With a photo, the tooltip reads "View photo" and the accessible name is "<name>'s
            // photo". Without one, both read "Change group photo".
            var chooseTip = subject.HasPhoto ? name + "'s photo" : "Change group photo";
            button = new Button
            {
                Style = Ui.Res<Style>("PlainButton"),
                Padding = new Thickness(0),
                Content = avatar,
                ToolTip = subject.HasPhoto ? "View photo" : chooseTip,
                Cursor = Cursors.Hand
            };
            AutomationProperties.SetName(button, chooseTip);
            button.Click += (_, _) =>
            {
                void Choose()
                {
                    var menu = PhotoMenu(chain!);
                    menu.PlacementTarget = button;
                    menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                    menu.IsOpen = true;
                }

                // The viewer gets Choose only when changing is allowed. If Open returns false and
                // changing is allowed, the choice menu opens directly under the avatar instead.
                // chain! in Choose holds because canChangePhoto requires a chain.
                if (!PhotoViewerWindow.Open(button, subject, Chat, canChangePhoto ? Choose : null)
                    && canChangePhoto)
                {
                    Choose();
                }
            };
            Add(button, 0);
        }
        else
        {
            Add(avatar, 0);
        }

        Add(Ui.Text(name, "Title"), 10);
        if (chain != null)
        {
            // Example: 1 member gives "1 member", and 3 members in a folder share give "3 members
            // · shared folder".
            var count = chain.Latest.Members.Count;
            Add(Ui.Text($"{count} {(count == 1 ? "member" : "members")}"
                        + (chain.Latest.IsFolderShare ? " · shared folder" : ""),
                "Body", Ui.Brush("Secondary")));
            if (chain.IsEnded)
            {
                Add(Ui.Text("This group was deleted", "Body", Ui.Brush("Danger")));
            }
            else if (!isMember)
            {
                Add(Ui.Text("You're no longer a member", "Body", Ui.Brush("Secondary")));
            }
            if (canEdit)
            {
                // Added last, under the count and status lines, with a wider gap above it.
                Add(Ui.Button("Edit", EditGroup, "GlassButton"), 12);
            }
        }
        else if (peer is { } id)
        {
            var info = Chat.ContactInfo(id);
            // Designation wins over Profession, and Company follows, with nulls dropped. Example:
            // no designation, profession "Engineer", company "Acme" gives "Engineer · Acme". With
            // neither, nothing is added.
            var bits = new[] { info?.Designation ?? info?.Profession, info?.Company }
                .Where(x => x != null).ToList();
            if (bits.Count > 0)
            {
                Add(Ui.Text(string.Join(" · ", bits), "Body", Ui.Brush("Secondary")));
            }
            if (info?.About is { } about)
            {
                var quote = Ui.Text("“" + about + "”", "Body", Ui.Brush("Secondary"));
                quote.FontStyle = FontStyles.Italic;
                Add(quote, 4);
            }
            if (info?.Phone is { } phone)
            {
                Add(Ui.Text(phone, "Body", Ui.Brush("Secondary")));
            }

            // The monospace ID and a copy glyph share one button, so clicking either one copies.
            var idRow = new StackPanel { Orientation = Orientation.Horizontal };
            var idText = Ui.Text(id.Display, "Caption");
            idText.FontFamily = Ui.Res<FontFamily>("MonoFont");
            idText.VerticalAlignment = VerticalAlignment.Center;
            idRow.Children.Add(idText);
            var copyIcon = Ui.Icon("\uE8C8", 12, Ui.Brush("Secondary"));
            copyIcon.Margin = new Thickness(6, 0, 0, 0);
            copyIcon.VerticalAlignment = VerticalAlignment.Center;
            idRow.Children.Add(copyIcon);
            var copy = new Button
            {
                Style = Ui.Res<Style>("PlainButton"),
                Content = idRow,
                ToolTip = "Copy Soltetor ID",
                Padding = new Thickness(6, 2, 6, 2)
            };
            AutomationProperties.SetName(copy, "Copy Soltetor ID");
            copy.Click += (_, _) =>
            {
                // Copies the same Display form that is shown, then confirms it with an app
                // notification.
                Clipboard.SetText(id.Display);
                App.Notify("Soltetor ID copied", name + "'s Soltetor ID is on the clipboard.");
            };
            Add(copy, 6);

            // The left-the-app note comes before the blocked note when both apply.
            if (Chat.HasLeft(id))
            {
                Add(Ui.Text(Leaving.NoLongerNote(name), "Caption", Ui.Brush("Secondary")), 10);
            }
            if (isBlocked)
            {
                Add(Ui.Text($"You blocked {name}. They can't message or call you or see you nearby.",
                    "Caption", Ui.Brush("Danger")), 10);
            }
        }
        return head;
    }

    /// <summary>
    /// Built from the chain captured at Build time. "Choose photo" is always offered, and "Remove
    /// photo" only when the latest group state has a photo.
    /// </summary>
    private ContextMenu PhotoMenu(GroupChain chain)
    {
        var menu = new ContextMenu();
        var choose = new MenuItem { Header = "Choose photo from file…" };
        choose.Click += (_, _) => ChooseGroupPhoto(chain.GroupId);
        menu.Items.Add(choose);
        if (chain.Latest.Photo != null)
        {
            var remove = new MenuItem { Header = "Remove photo", Foreground = Ui.Brush("Danger") };
            remove.Click += async (_, _) =>
            {
                // A false result is reported as a missing admin right.
                if (!await Chat.RemoveGroupPhoto(chain.GroupId))
                {
                    Dialogs.Message(Owner, "Couldn't remove the photo", "Only an admin can change the group photo.");
                }
                else
                {
                    _shell.ShowNotice("Group photo removed");
                }
            };
            menu.Items.Add(remove);
        }
        return menu;
    }

    /// <summary>
    /// async void because it runs from a menu click. The dialog runs first, then GroupPhotoMaker
    /// runs on a worker thread through Task.Run so the window stays responsive, and then the result
    /// is handed to ChatService.
    /// </summary>
    private async void ChooseGroupPhoto(string g)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Group photo",
            Filter = "Pictures|*.jpg;*.jpeg;*.png;*.gif;*.heic;*.heif;*.webp;*.bmp;*.tif;*.tiff|All files|*.*"
        };
        // ShowDialog returns bool?, so cancel and close both end here without changes.
        if (dialog.ShowDialog(Owner) != true)
        {
            return;
        }
        var path = dialog.FileName;
        var pair = await Task.Run(() => GroupPhotoMaker.Make(path));
        // A null pair means the picture couldn't be used. Otherwise both items go unchanged to
        // SetGroupPhoto, in order.
        if (pair is not { } photo)
        {
            Dialogs.Message(Owner, "Couldn't use that picture", "Choose a JPEG, PNG or other picture file.");
        }
        else if (!await Chat.SetGroupPhoto(g, photo.Item1, photo.Item2))
        {
            Dialogs.Message(Owner, "Couldn't set the photo", "Only an admin can change the group photo.");
        }
        else
        {
            _shell.ShowNotice("Group photo updated");
        }
    }

    // MARK: actions

    private FrameworkElement? Actions(InfoRules.Context context)
    {
        // InfoRules picks the tiles from the context and whether the target can be called right
        // now.
        var tiles = InfoRules.Actions(context, Chat.CanCall(_target));
        if (tiles.Count == 0)
        {
            return null;
        }

        // One column per tile, so the tiles share the width equally. Example: three tiles give
        // three equal columns in one row.
        var grid = new System.Windows.Controls.Primitives.UniformGrid
        {
            Columns = tiles.Count,
            Margin = new Thickness(0, 0, 0, 22)
        };
        foreach (var tile in tiles)
        {
            // Tiles are added in the order InfoRules returns them. A tile value not handled here
            // adds nothing.
            if (tile == InfoRules.Tile.Message)
            {
                grid.Children.Add(ActionButton("\uE8BD", "Message", () => _shell.OpenChat(_target)));
            }
            if (tile == InfoRules.Tile.VoiceCall)
            {
                // The bool chooses video: false for a voice call, true for a video call.
                grid.Children.Add(ActionButton("\uE717", "Voice call", () => CallUi.Start(_target, false)));
            }
            if (tile == InfoRules.Tile.VideoCall)
            {
                grid.Children.Add(ActionButton("\uE714", "Video call", () => CallUi.Start(_target, true)));
            }
        }
        return grid;
    }

    /// <summary>
    /// Static and stateless: a glyph over a label in a GlassButton. The title doubles as the
    /// accessible name.
    /// </summary>
    private static FrameworkElement ActionButton(string glyph, string title, Action onClick)
    {
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        var icon = Ui.Icon(glyph, 18, Ui.Brush("Deep"));
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(icon);
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 12.5,
            Foreground = Ui.Brush("Ink"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 5, 0, 0)
        });
        var button = new Button
        {
            Style = Ui.Res<Style>("GlassButton"),
            Content = panel,
            Margin = new Thickness(4, 0, 4, 0),
            Padding = new Thickness(10, 12, 10, 12),
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        AutomationProperties.SetName(button, title);
        button.Click += (_, _) => onClick();
        return button;
    }

    // MARK: chat

    private FrameworkElement ChatSection(InfoRules.Context context, List<SharedFolder> folders)
    {
        // Captured once so every row's click acts on this page's conversation.
        var conversation = _target.Conversation;

        var rows = new List<UIElement>();
        // Rows follow InfoRules.ChatRows' order and choice, for example Archive or Unarchive
        // depending on context.
        foreach (var row in InfoRules.ChatRows(context))
        {
            if (row == InfoRules.Row.Archive)
            {
                rows.Add(Ui.Row("Archive", "Moves the chat out of Chats. A new message brings it back.",
                    "\uE7B8", () => Chat.SetArchived(conversation, true)));
            }
            if (row == InfoRules.Row.Unarchive)
            {
                rows.Add(Ui.Row("Unarchive", "Back into Chats", "\uE7B8", () => Chat.SetArchived(conversation, false)));
            }
            if (row == InfoRules.Row.Starred)
            {
                var count = Chat.Starred(conversation).Count;
                // Example: 0 gives "None yet", 1 gives "1 message", and 5 gives "5 messages".
                var subtitle = count switch { 0 => "None yet", 1 => "1 message", _ => $"{count} messages" };
                rows.Add(Ui.Row("Starred messages", subtitle, "\uE734", () => _shell.ShowStarred(conversation)));
            }
            if (row == InfoRules.Row.Media)
            {
                // Counts non-deleted messages that carry a file, split into visual items and the
                // rest. Example: 3 photos and 1 document give "3 photos and videos · 1 file". With
                // only photos, it still shows "0 files".
                var all = Chat.Messages(_target).Where(m => m.File != null && !m.IsDeleted)
                              .Select(m => m.File!).ToList();
                var gallery = all.Count(f => f.IsVisual);
                var files = all.Count - gallery;
                var subtitle = all.Count == 0
                    ? "Nothing shared yet"
                    : $"{gallery} {(gallery == 1 ? "photo or video" : "photos and videos")} · {files} {(files == 1 ? "file" : "files")}";
                rows.Add(Ui.Row("Media & files", subtitle, "\uEB9F", () => _shell.ShowMedia(conversation)));
            }
            if (row == InfoRules.Row.SharedFolders)
            {
                // This one row kind expands to one row per folder found in Build, each opening its
                // own folder. The icon depends on whether it is a folder share.
                foreach (var folder in folders)
                {
                    rows.Add(Ui.Row(folder.Name,
                        $"{folder.FileCount} {(folder.FileCount == 1 ? "file" : "files")} · {folder.MemberCount} {(folder.MemberCount == 1 ? "person" : "people")}",
                        folder.IsFolderShare ? "\uE902" : "\uE8B7",
                        () => _shell.OpenFolder(folder.G)));
                }
            }
        }

        // The direct-delivery note is shown only for person chats.
        return Ui.Section("Chat", context.IsGroup
            ? null
            : "Messages go straight to their device, end-to-end encrypted. Nothing is kept on any server.", rows.ToArray());
    }

    private FrameworkElement Members(GroupChain chain, string g, bool canManage)
    {
        var me = Chat.MyId;
        // OrderBy(!IsAdmin) puts admins first, because false sorts before true. Names are then
        // sorted case-insensitively in the current culture.
        var people = chain.Latest.Members.OrderBy(x => !x.IsAdmin)
            .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        var rows = new List<UIElement>();
        foreach (var member in people)
        {
            // When MyId is null, the comparison is against null, so no member is marked as me.
            var isMe = member.Id == me?.Raw;
            // Read-only only when the latest state has a Readonly list that contains this member.
            bool readOnly = chain.Latest.Readonly?.Contains(member.Id) == true;

            // Admin takes precedence over read-only in the label. Plain members show no role.
            var role = member.IsAdmin ? "Admin" : readOnly ? "Read-only" : null;

            var memberSoltetorId = member.SoltetorId;
            var memberName = Chat.MemberName(member.Id, g);

            FrameworkElement? row = null;
            Action? action = null;
            Button? manage = null;

            if (canManage && !isMe)
            {
                // The «⋯» button opens a new MemberMenu each time, placed at the button. manage is
                // already assigned when the lambda runs.
                manage = Ui.IconButton("\uE712", "Change role or remove", () =>
                {
                    var menu = MemberMenu(chain, g, member, readOnly);
                    menu.PlacementTarget = manage!;
                    menu.IsOpen = true;
                }, 15);
                manage.VerticalAlignment = VerticalAlignment.Center;
                // Marking Click handled stops it bubbling up to the enclosing row, so opening the
                // menu doesn't also open the member's chat.
                manage.Click += (_, e) => e.Handled = true;
            }

            // Only other members with a Soltetor ID are clickable. A contact opens the chat,
            // anyone else the request screen. A missing public key becomes an empty array.
            if (!isMe && memberSoltetorId is { } peer)
            {
                var person = ChatTarget.Person(peer, memberName, member.PublicKey ?? []);
                action = Chat.CanChat(peer) ? () => _shell.OpenChat(person) : () => _shell.ShowRequest(person);
            }
            Action<Avatar>? avatarSetup = null;
            if (!isMe && memberSoltetorId is { } cardPeer)
            {
                var person = ChatTarget.Person(cardPeer, memberName, member.PublicKey ?? []);
                var contact = Chat.CanChat(cardPeer);
                // The quick card builds its photo subject lazily through the factory. Its info
                // action is only offered for existing contacts.
                avatarSetup = av => QuickCard.Attach(av, () => PhotoSubject.Person(Chat, member.Id, memberName), Chat,
                    contact ? () => _shell.OpenChat(person) : () => _shell.ShowRequest(person),
                    contact ? () => _shell.ShowInfo(person) : null);
            }
            row = Pages.PersonRow(isMe ? "You" : memberName, role,
                photo: isMe ? null : Chat.PhotoFile(member.Id),
                onClick: action,
                trailing: manage, avatarSetup: avatarSetup);

            if (canManage && !isMe)
            {
                // A separate MemberMenu instance serves right-click, so it doesn't share state
                // with the «⋯» menu.
                row.ContextMenu = MemberMenu(chain, g, member, readOnly);
            }
            rows.Add(row);
        }

        if (canManage)
        {
            // Only managers get the Add People row, placed after every member.
            rows.Add(Ui.Row("Add People…", null, "\uE710", () => AddPeople(chain, g)));
        }
        var count = chain.Latest.Members.Count;
        return Ui.Section($"{count} {(count == 1 ? "member" : "members")}",
            canManage ? "Click a member to open their chat. Use ⋯ or right-click to change their role or remove them from the group." : null, rows.ToArray());
    }

    private ContextMenu MemberMenu(GroupChain chain, string g, GroupMember member, bool readOnly)
    {
        var menu = new ContextMenu();

        // Each item awaits its action. A false result shows the failure text passed in, and true
        // shows nothing.
        void Add(string title, Func<Task<bool>> action, string failure, bool destructive = false)
        {
            var item = new MenuItem { Header = title };
            if (destructive)
            {
                item.Foreground = Ui.Brush("Danger");
            }
            item.Click += async (_, _) =>
            {
                if (!await action())
                {
                    Dialogs.Message(Owner, "Couldn't change the group", failure);
                }
            };
            menu.Items.Add(item);
        }

        // Sends the whole member list again, with only this member's role flipped. Example: an
        // admin becomes "member", and anyone else becomes "admin".
        Add(member.IsAdmin ? "Make Member" : "Make Admin", () => Chat.UpdateGroup(g, null,
            chain.Latest.Members.Select(x => x.Id == member.Id ? x.WithRole(member.IsAdmin ? "member" : "admin") : x)
                .ToList(), null), "A group needs at least one admin.");
        // Read-only can only be toggled for non-admins, matching the label rule in Members.
        if (!member.IsAdmin)
        {
            Add(readOnly ? "Allow adding files" : "Make read-only",
                () => Chat.SetFolderReadOnly(g, member.Id, !readOnly), "Only an admin can change that.");
        }
        menu.Items.Add(new Separator());
        var name = Chat.MemberName(member.Id, g);
        // Cancelling the confirmation returns true on purpose so the failure dialog stays hidden.
        // Otherwise it sends the member list without this member.
        Add("Remove from Group", async () =>
        {
            var (title, message, button) = InfoRules.RemoveMemberConfirmation(name);
            if (!Dialogs.Confirm(Owner, title, message, button, true))
            {
                return true;
            }
            return await Chat.UpdateGroup(g, null, chain.Latest.Members.Where(x => x.Id != member.Id).ToList(), null);
        }, $"Couldn't remove {name}.", destructive: true);
        return menu;
    }

    private async void AddPeople(GroupChain chain, string g)
    {
        // Existing ids are gathered so candidates already in the group are left out.
        var current = chain.Latest.Members.Select(x => x.Id).ToHashSet();
        var candidates = Dialogs.GroupCandidates(Chat, _app.Nearby).Where(c => !current.Contains(c.Id)).ToList();
        if (candidates.Count == 0)
        {
            Dialogs.Message(Owner, "Nobody to add", "Everyone you chat with, or who's on this network, is in the group already.");
            return;
        }
        var people = Dialogs.PickPeople(Owner, "Add People", candidates, Chat);
        // Picking nobody changes nothing. Otherwise the new list is the current members followed
        // by the picked people.
        if (people.Count > 0 && !await Chat.UpdateGroup(g, null, [.. chain.Latest.Members, .. people], null))
        {
            Dialogs.Message(Owner, "Couldn't add them", "A group has at most 256 members.");
        }
    }

    // MARK: the menu

    private ContextMenu Menu(InfoRules.Context context, string name)
    {
        // Entries, titles and the red destructive style all come from InfoRules. Each click runs
        // Act with the context captured at Build time.
        var menu = new ContextMenu();
        foreach (var entry in InfoRules.Menu(context))
        {
            var item = new MenuItem { Header = InfoRules.Title(entry, name) };
            if (InfoRules.IsDestructive(entry))
            {
                item.Foreground = Ui.Brush("Danger");
            }
            item.Click += (_, _) => Act(entry, context, name);
            menu.Items.Add(item);
        }
        return menu;
    }

    private async void Act(InfoRules.Entry entry, InfoRules.Context context, string name)
    {
        // Groups use GroupConfirmation and people use Confirmation with the name. A null result
        // means the entry needs no confirmation. A declined dialog stops before anything happens.
        if ((context.IsGroup ? InfoRules.GroupConfirmation(entry) : InfoRules.Confirmation(entry, name))
            is { } confirm
            && !Dialogs.Confirm(Owner, confirm.Item1, confirm.Item2, confirm.Item3, true))
        {
            return;
        }
        // The ids come from the target, not from the context, which carries only flags.
        var conversation = _target.Conversation;
        var peer = _target.PeerId;
        var group = _target.GroupId;

        switch (entry)
        {
            case InfoRules.Entry.SearchInChat:
                _shell.OpenChatSearch(conversation);
                break;
            case InfoRules.Entry.ClearChat:
                Chat.ClearConversation(conversation);
                break;
            case InfoRules.Entry.Block:
                // Block and Unblock do nothing when the target has no peer id.
                if (peer is { } blockPeer) Chat.Block(blockPeer, name);
                break;
            case InfoRules.Entry.Unblock:
                if (peer is { } unblockPeer) Chat.Unblock(unblockPeer);
                break;
            case InfoRules.Entry.RemoveContact:
                // The shell leaves the page for the radar even if there is no peer id, since the
                // chat itself is gone.
                if (peer is { } removePeer) Chat.RemoveContact(removePeer);
                _shell.ChatDeleted(conversation);
                _shell.ShowRadar();
                break;
            case InfoRules.Entry.DeleteChat:
                Chat.DeleteChat(conversation);
                _shell.ChatDeleted(conversation);
                _shell.ShowRadar();
                break;
            case InfoRules.Entry.LeaveGroup:
                // A false result from LeaveGroup is explained as being the only admin.
                if (group != null && !await Chat.LeaveGroup(group))
                {
                    Dialogs.Message(Owner, "Can't leave yet", "You're the only admin. Make someone else an admin first, or delete the group.");
                }
                break;
            case InfoRules.Entry.DeleteGroup:
                // A false result from EndGroup is explained as a missing admin right.
                if (group != null && !await Chat.EndGroup(group))
                {
                    Dialogs.Message(Owner, "Couldn't delete the group", "Only an admin can delete a group.");
                }
                break;
        }
    }

    // MARK: media & files

    public static FrameworkElement Media(ChatTarget target, AppServices app, ShellView shell)
    {
        // Static and independent of any InfoPage. The page subtitle is the group's latest name, or
        // the target's name if the group isn't known.
        var chat = app.Chat;
        var g = target.GroupId;
        var name = g != null && chat.Groups.TryGetValue(g, out var c) ? c.Latest.Name : target.Name;
        // Only non-deleted messages with a file count. With none, an empty-state page is returned.
        var messages = chat.Messages(target).Where(m => m.File != null && !m.IsDeleted).ToList();
        if (messages.Count == 0)
        {
            return Ui.Page("Media & files", name, null,
                Ui.Empty("\uEB9F", "Nothing shared yet", "Photos, videos and files from this chat appear here."));
        }

        // Outgoing messages are labelled "You". Incoming group messages with an author use that
        // member's group name, and everything else uses the chat name.
        string From(StoredMessage m) => !m.IsOutgoing
            ? (g != null && m.Author != null ? chat.MemberName(m.Author, g) : name)
            : "You";

        var children = new List<UIElement>();

        // A wrapping grid, most recent in the top-left, so the area where you scan for
        // what you shared most recently is the easiest to reach.
        var visual = messages.Where(m => m.File!.IsVisual).ToList();
        if (visual.Count > 0)
        {
            var grid = new WrapPanel { Margin = new Thickness(6) };
            // Walks backwards, so the last message in the list fills the first cell. index keeps
            // the original position so the viewer opens on the clicked item. Example: 3 items give
            // cells in the order 2, 1, 0, and clicking the first cell opens index 2.
            for (var i = visual.Count - 1; i >= 0; i--)
            {
                var index = i;
                var m = visual[i];
                var f = m.File!;
                // A locally stored image is loaded at 240. Videos and missing files fall back to a
                // thumbnail from the file's media data. A null result leaves a plain tile.
                var image = chat.Content.File(f.Sha256) is { } path && f.IsImage
                    ? MediaPictures.Load(path, 240)
                    : MediaPictures.Thumb(f.Media);
                var cell = new Grid { Width = 112, Height = 112, Background = Ui.Brush("Tile") };
                if (image != null)
                {
                    cell.Children.Add(new Image { Source = image, Stretch = Stretch.UniformToFill });
                }
                // Videos get a centred play glyph over the picture or the empty tile.
                if (f.IsVideo)
                {
                    var play = Ui.Icon("\uE768", 22, Brushes.White);
                    play.HorizontalAlignment = HorizontalAlignment.Center;
                    play.VerticalAlignment = VerticalAlignment.Center;
                    cell.Children.Add(play);
                }
                var button = new Button
                {
                    Style = Ui.Res<Style>("PlainButton"),
                    Padding = new Thickness(0),
                    Margin = new Thickness(3),
                    Content = cell,
                    ToolTip = $"{From(m)} · {Format.Short(m.Timestamp)}" + (f.Caption is { } caption ? $" · {caption}" : "")
                };
                AutomationProperties.SetName(button, f.IsVideo ? "Video" : "Photo");
                // The viewer receives the whole visual list, in its original order, plus the
                // index. Both callbacks jump to the message in its chat. It also gets whether the
                // chat can still receive sends, the chat name, and whether it is a group.
                button.Click += (_, _) => new MediaViewer(Window.GetWindow(button), chat, visual, index,
                    new MediaViewer.Actions(From, x => shell.OpenChatAt(x.PeerId, x.Id), x => shell.OpenChatAt(x.PeerId, x.Id), chat.CanSend(target), name, g != null)).Show();
                grid.Children.Add(button);
            }
            children.Add(Ui.Section($"{visual.Count} {(visual.Count == 1 ? "photo or video" : "photos and videos")}", null, grid));
        }

        // Non-visual files are reversed the same way, so the last message comes first.
        var files = messages.Where(m => !m.File!.IsVisual).ToArray();
        if (files.Length > 0)
        {
            var rows = files.Reverse().Select(m =>
            {
                var f = m.File!;
                var available = chat.Content.HasFile(f.Sha256);
                // Adds "not on this computer" when the content store lacks the file's hash.
                var subtitle = $"{DropNames.HumanSize(f.Size)} · {From(m)} · {Format.Short(m.Timestamp)}{(available ? "" : " · not on this computer")}";
                // Opens the file when OpenableFile finds a path, naming the sender only for
                // incoming files. Otherwise it jumps to the message in the chat.
                FrameworkElement row = Ui.Row(f.Name, subtitle, f.IsVoiceNote ? "\uE720" : "\uE8A5", () =>
                {
                    if (chat.OpenableFile(f) is { } path)
                    {
                        FileOpen.Open(Window.GetWindow(shell), path, m.IsOutgoing ? null : From(m));
                    }
                    else
                    {
                        shell.OpenChatAt(m.PeerId, m.Id);
                    }
                });
                if (available)
                {
                    // The context menu exists only for files present when the page was built. Each
                    // item asks OpenableFile again at click time and does nothing if no path comes
                    // back.
                    var menu = new ContextMenu();
                    void QuickAdd(string title, Action action)
                    {
                        var item = new MenuItem { Header = title };
                        item.Click += (_, _) => action();
                        menu.Items.Add(item);
                    }
                    QuickAdd("Open", () =>
                    {
                        if (chat.OpenableFile(f) is { } path)
                        {
                            FileOpen.Open(Window.GetWindow(shell), path, m.IsOutgoing ? null : From(m));
                        }
                    });
                    QuickAdd("Open with…", () =>
                    {
                        if (chat.OpenableFile(f) is { } path)
                        {
                            FileOpen.OpenWith(Window.GetWindow(shell), path, m.IsOutgoing ? null : From(m));
                        }
                    });
                    QuickAdd("Show in Folder", () =>
                    {
                        if (chat.OpenableFile(f) is { } path)
                        {
                            FileOpen.ShowInFolder(path);
                        }
                    });
                    row.ContextMenu = menu;
                }
                return row;
            }).ToArray();
            children.Add(Ui.Section($"{files.Length} {(files.Length == 1 ? "file" : "files")}",
                "Click a file to open it. Files stay on this computer only.", rows));
        }
        return Ui.Page("Media & files", name, null, [.. children]);
    }
}
