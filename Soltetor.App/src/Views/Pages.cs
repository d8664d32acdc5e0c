/*
 * Builds the WPF content for the shell's side pages: a contact's request profile, file drops on
 * the local network, incoming chat requests, archived chats, starred messages, contacts and shared
 * folders. Each public method reads the chat service's lists and lookups once, at build time, and
 * returns a new element tree whose texts and enabled states reflect that moment. Buttons capture
 * the request, drop, conversation or peer they belong to and call back into the chat service or
 * the shell, which opens chats, folders, info and dialogs. PersonRow is the shared row builder for
 * the archived and contacts pages, and RequestCard draws each entry on the requests page.
 */
using System.Windows;
using System.Windows.Controls;
using Soltetor.App.Controls;
using Soltetor.Core.Chat;
using Soltetor.Core.Group;
using Soltetor.Core.Identity;
using static Soltetor.Core.Identity.Account;
using Soltetor.Core.Session;

namespace Soltetor.App.Views;

/// <summary>
/// Holds no state: every method builds new controls from its arguments and keeps nothing between
/// calls.
/// </summary>
public static class Pages
{
	/// <summary>A contact's profile: who they are, and where a chat request with them stands.</summary>
	public static FrameworkElement RequestProfile(ChatTarget target, ChatService chat,
		Action? sendFiles = null, ShellView? shell = null)
	{
		// PeerId can be null. Then info, mine and theirs all stay null, and the page falls through
		// to the Send Request branch.
		var peer = target.PeerId;
		// Opening the profile starts reaching a peer that isn't connected yet. A connected peer is
		// not reached again.
		if (peer is { } p && !chat.ConnectedPeers.Contains(p))
		{
			chat.Reach(p);
		}

		var info = peer is { } pid ? chat.ContactInfo(pid) : null;
		var mine = peer is { } q ? chat.SentRequests.FirstOrDefault(r => r.PeerId == q.Raw) : null;
		// Requests set aside with Not now are searched too, so such a request still shows Accept
		// here.
		var theirs = peer is { } t ? chat.Requests.Concat(chat.HiddenRequests).FirstOrDefault(r => r.PeerId == t.Raw) : null;

		var column = new StackPanel { MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24) };
		// Centres each element and sets its top gap, 6 by default. The stretched buttons below are
		// added to the column directly, because this helper would overwrite their Stretch
		// alignment with Center.
		void Line(UIElement e, double top = 6)
		{
			if (e is FrameworkElement f) { f.HorizontalAlignment = HorizontalAlignment.Center; f.Margin = new Thickness(0, top, 0, 0); }
			if (e is TextBlock t) t.TextAlignment = TextAlignment.Center;
			column.Children.Add(e);
		}

		Line(new Avatar { NameText = target.Name, Photo = peer is { } photoId ? chat.PhotoFile(photoId.Raw) : null, Size = 120 }, 0);
		Line(Ui.Text(target.Name, "PageTitle", default, default, true), 14);
		// Designation wins over Profession, and only one of them is shown.
		if ((info?.Designation ?? info?.Profession) is { } headline) Line(Ui.Text(headline, "Headline", Ui.Brush("Secondary"), default, true));
		if (info?.Company is { } work) Line(Ui.Text(work, "Body", Ui.Brush("Secondary"), default, true));
		if (info?.About is { } about)
		{
			var line = Ui.Text("“" + about + "”", "Body", Ui.Brush("Secondary"), default, true);
			line.FontStyle = FontStyles.Italic;
			Line(line);
		}
		if (peer is { } shown)
		{
			var id = Ui.Text(shown.Display, "Caption", default, default, true);
			id.FontFamily = Ui.Res<System.Windows.Media.FontFamily>("MonoFont");
			Line(id);
		}

		// Only one status block is shown, checked in this order: the peer left, then blocked, then
		// their unanswered request, then ours, then none. A peer who has left gets only the note,
		// even if they are blocked or a request exists.
		if (peer is { } ended && chat.HasLeft(ended))
		{
			Line(Ui.Text(Leaving.NoLongerNote(target.Name), "Headline", Ui.Brush("Secondary"), default, true), 22);
		}
		else if (peer is { } blocked && chat.IsBlocked(blocked))
		{
			Line(Ui.Icon("\uF140", 22), 22);
			Line(Ui.Text("You blocked " + target.Name, "Headline", Ui.Brush("Secondary"), default, true));
			var unblock = Ui.Button("Unblock", () => chat.Unblock(blocked), style: "ProminentButton", enabled: true);
			unblock.HorizontalAlignment = HorizontalAlignment.Stretch;
			unblock.Margin = new Thickness(0, 18, 0, 0);
			column.Children.Add(unblock);
		}
		else if (theirs is not null && peer is { } asker)
		{
			// They asked first and haven't been answered — accept here, same as in their chat.
			Line(Ui.Icon("\uE8F2", 22), 22);
			Line(Ui.Text(target.Name + " wants to chat with you", "Headline", Ui.Brush("Deep"), default, true));
			var accept = Ui.Button("Accept", () =>
			{
				chat.AcceptRequest(asker);
				// The chat opens only when the request yields a target and a shell was passed in.
				// With no shell, the request is accepted but this page stays.
				if (ChatTarget.Of(theirs) is { } t) shell?.OpenChat(t);
			}, style: "ProminentButton", enabled: true);
			accept.HorizontalAlignment = HorizontalAlignment.Stretch;
			accept.Margin = new Thickness(0, 18, 0, 0);
			column.Children.Add(accept);
		}
		else if (mine is not null)
		{
			Line(Ui.Icon(mine.IsDeclined ? "\uE8F2" : "\uE930", 22), 22);
			Line(Ui.Text(mine.IsDeclined ? "Declined" : "Request sent", "Headline", Ui.Brush("Deep"), default, true));
			Line(Ui.Text(ChatRequests.Label(mine), "Body", Ui.Brush("Secondary"), default, true));
			if (!mine.IsDeclined) Line(Ui.Text("The chat opens when " + target.Name + " accepts.", "Caption", default, default, true));
			// mine is only found when peer is set, so this check always passes; it narrows the
			// nullable ID. Whether the button is enabled comes from ChatRequests.AskAgainEnabled.
			var again = Ui.Button("Ask again", () => { if (peer is { } other) chat.AskAgain(other); }, "GlassButton", ChatRequests.AskAgainEnabled(mine));
			again.HorizontalAlignment = HorizontalAlignment.Stretch;
			again.Margin = new Thickness(0, 18, 0, 0);
			// The tooltip is set only while the button is disabled, and explains the wait that
			// fits the request's state.
			if (!again.IsEnabled) again.ToolTip = mine.IsDeclined ? "You can ask again a day after they declined." : "You can ask again if there's no answer in a week.";
			column.Children.Add(again);
		}
		else
		{
			var send = Ui.Button("Send Request", () => chat.SendChatRequest(target), style: "ProminentButton", enabled: true);
			send.HorizontalAlignment = HorizontalAlignment.Stretch;
			send.Margin = new Thickness(0, 22, 0, 0);
			column.Children.Add(send);
			Line(Ui.Text(target.Name + " sees your name and details and can accept or decline.", "Caption", default, default, true), 8);

			// Send Files appears only when the caller passes a callback.
			if (sendFiles is not null)
			{
				var give = Ui.Button("Send Files…", sendFiles, style: "GlassButton", enabled: true);
				give.HorizontalAlignment = HorizontalAlignment.Stretch;
				give.Margin = new Thickness(0, 12, 0, 0);
				column.Children.Add(give);
			}
		}

		// The Grid fills the page with the background brush, while the narrow column stays centred
		// inside it.
		var page = new Grid();
		page.Background = Ui.Brush("Background");
		page.Children.Add(column);
		return page;
	}

	/// <summary>What's been sent either way, past and in flight — clearable.</summary>
	public static FrameworkElement Drops(ChatService chat)
	{
		var rows = new List<UIElement>();
		// One row per drop, in the order chat.Drops yields them.
		foreach (var d in chat.Drops)
		{
			var who = d.IsOutgoing ? "To " + d.PeerName : "From " + d.PeerName;
			// A single file shows its name. Any other count shows the number, e.g. 3 gives "3
			// files".
			var what = d.Files.Count == 1 ? d.Files[0].Name : $"{d.Files.Count} files";
			// The discard arm covers every state not listed and shows the drop's Problem text, or
			// a fallback when that is null.
			var status = d.State switch
			{
				DropState.Preparing => "Getting the files ready…",
				DropState.Connecting => "Connecting to " + d.PeerName + "…",
				DropState.Waiting => "Waiting for " + d.PeerName + " to accept…",
				DropState.Asking => "Waiting for your answer",
				DropState.Moving => $"{(int)(d.Progress * 100)}%",
				DropState.Done => d.IsOutgoing ? "Sent" : "Saved to Downloads\\Soltetor",
				DropState.Declined => "Declined",
				_ => d.Problem ?? "Didn't work",
			};
			var stack = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
			// Progress is a fraction from 0 to 1, so 0.437 gives (int)43.7 = "43%", truncated
			// rather than rounded. The bar's Maximum of 1 matches that fraction.
			stack.Children.Add(Ui.Text($"{who} · {what} ({DropNames.HumanSize(d.TotalSize)})", "Headline"));
			stack.Children.Add(Ui.Text(status, "Caption"));
			if (d.State == DropState.Moving) stack.Children.Add(new System.Windows.Controls.ProgressBar
			{
				Value = d.Progress, Maximum = 1, Height = 4, Margin = new Thickness(0, 4, 0, 0),
			});

			var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
			// An incoming drop waiting for our answer gets Accept and Decline.
			if (d.State == DropState.Asking)
			{
				actions.Children.Add(Ui.Button("Accept", () => chat.AcceptDrop(d.Id), "ProminentButton"));
				var no = Ui.Button("Decline", () => chat.DeclineDrop(d.Id), "GlassButton", enabled: true);
				no.Margin = new Thickness(8, 0, 0, 0);
				actions.Children.Add(no);
			}
			// Open appears only for incoming drops that have at least one saved file.
			if (!d.IsOutgoing && d.Saved.Count > 0) actions.Children.Add(Ui.Button("Open", () =>
			{
				// One file → its own folder, selected; several → that folder, where they are.
				var file = d.Saved.Values.First();
				if (d.Saved.Count == 1) { FileOpen.ShowInFolder(file); return; }
				try
				{
					// With several files, the folder of the first saved file opens in Explorer.
					// The path is quoted so that spaces don't split it into separate arguments.
					System.Diagnostics.Process.Start("explorer.exe", "\""
						+ System.IO.Path.GetDirectoryName(file) + "\"");
				}
				catch { }
			}, style: "GlassButton"));
			// Both labels call RemoveDrop. It reads Cancel only for an outgoing drop that is still
			// active.
			var forget = Ui.Button(d.IsActive && d.IsOutgoing ? "Cancel" : "Clear", () => chat.RemoveDrop(d.Id), "GlassButton");
			forget.Margin = new Thickness(8, 0, 0, 0);
			// One of theirs in flight is asked about, not hidden.
			if (d.IsOutgoing || !d.IsActive) actions.Children.Add(forget);
			stack.Children.Add(actions);
			rows.Add(stack);
		}

		// The placeholder row takes the place of an empty list.
		if (rows.Count == 0) rows.Add(Ui.Text(
			"Nothing yet. Right-click someone under Nearby and choose Send Files.", "Caption"));
		return Ui.Page("Files on this Wi-Fi", "Sent straight to someone on this network, no chat needed. "
			+ "Received files go to Downloads\\Soltetor.", body: Ui.Section(children: rows.ToArray()));
	}

	/// <summary>Chat requests waiting for an answer, each with Block, Not now and Accept.
	/// Those set aside with Not now are listed below, until they ask again.</summary>
	public static FrameworkElement Requests(ChatService chat, ShellView shell)
	{
		var rows = new List<UIElement>();
		// The empty state shows only when both the waiting and the set-aside lists are empty.
		var any = chat.Requests.Count > 0 || chat.HiddenRequests.Count > 0;
		if (!any) rows.Add(Ui.Empty("\uE8F2", "No requests", "New chat requests appear here."));
		foreach (var request in chat.Requests)
		{
			// Parsed once per request. If the ID doesn't parse, Accept skips AcceptRequest but
			// still opens the chat when ChatTarget.Of yields a target.
			var peer = SoltetorId.Parse(request.PeerId);
			var card = RequestCard(request, chat);
			// Destructive, so it's the plain kind — not a red panel button next to Accept.
			var actions = Ui.Buttons(
				Ui.Button("Block", () =>
				{
					// The dialog texts come from ChatRequests.BlockConfirm. The request is blocked
					// only when the user confirms.
					var (title, message, ok) = ChatRequests.BlockConfirm(request.Name);
					if (Dialogs.Confirm(Window.GetWindow(shell), title, message, ok, destructive: true))
					{
						chat.BlockRequest(request);
					}
				}, "PlainButton"),
				Ui.Button("Not now", () => chat.NotNow(request), "GlassButton"),
				Ui.Button("Accept", () =>
				{
					if (peer is { } p) chat.AcceptRequest(p);
					if (ChatTarget.Of(request) is { } target) shell.OpenChat(target);
				}, "ProminentButton"));
			actions.Margin = new Thickness(0, 10, 0, 12);
			rows.Add(Ui.Section(children: new UIElement[] { card, actions }));
		}

		if (chat.HiddenRequests.Count > 0)
		{
			// Set-aside requests are shown as cards with no buttons, under the heading Declined.
			var declined = chat.HiddenRequests.Select(r => RequestCard(r, chat)).ToArray();
			rows.Add(Ui.Section("Declined", "You said Not now. A request shows here again if they ask again.", declined));
		}

		return Ui.Page("Chat Requests", "People you haven't chatted with yet. They don't know if you've seen their request.", body: rows.ToArray());
	}

	/// <summary>One request: their photo and name, their work, what they say about themselves, and their ID.</summary>
	private static FrameworkElement RequestCard(ConversationSummary request, ChatService chat)
	{
		// The photo is looked up by the raw PeerId string, so it shows even when the ID doesn't
		// parse. Contact info and the ID line need a parsed ID.
		var peer = SoltetorId.Parse(request.PeerId);
		var info = peer is { } p ? chat.ContactInfo(p) : null;
		var card = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 12, 0, 12) };
		var picture = new Avatar
		{
			NameText = request.Name,
			Size = 52,
			Photo = chat.PhotoFile(request.PeerId),
			Margin = new Thickness(0, 0, 12, 0),
		};
		System.Windows.Controls.DockPanel.SetDock(picture, Dock.Left);
		card.Children.Add(picture);
		var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
		words.Children.Add(Ui.Text(request.Name, "Headline"));
		// Only the parts present are joined. With Designation null, Profession "Nurse" and Company
		// "Clinic", the line reads "Nurse · Clinic"; with none of them, no line is added.
		var job = new[] { info?.Designation ?? info?.Profession, info?.Company }.Where(x => x is not null).ToList();
		if (job.Count > 0) words.Children.Add(Ui.Text(string.Join(" · ", job), "Caption"));
		if (info?.About is { } about)
		{
			var line = Ui.Text("“" + about + "”", "Caption");
			line.FontStyle = System.Windows.FontStyles.Italic;
			words.Children.Add(line);
		}
		if (peer is { } shown)
		{
			var id = Ui.Text(shown.Display, "Caption");
			id.FontFamily = Ui.Res<System.Windows.Media.FontFamily>("MonoFont");
			words.Children.Add(id);
		}
		card.Children.Add(words);
		return card;
	}

	public static FrameworkElement Archived(ChatService chat, ShellView shell)
	{
		// An empty archive returns early with only the empty state.
		if (chat.Archived.Count == 0)
		{
			return Ui.Page("Archived", body: Ui.Empty("\uE7B8", "Nothing archived", "Right-click a chat and choose Archive."));
		}

		var rows = chat.Archived
			.Select(c =>
			{
				// Typing is checked only for one-to-one chats with a parseable ID, so a group
				// never shows it here.
				var typing = !c.IsGroup && SoltetorId.Parse(c.PeerId) is { } p && chat.IsTyping(p);
				// A chat with a GroupId takes the group photo and thumbnail; any other takes the
				// peer's photo and no thumbnail.
				var row = PersonRow(c.Name, null, c.GroupId is { } gid ? chat.GroupPhotoFile(gid) : chat.PhotoFile(c.PeerId), c.IsGroup, () =>
				{
					if (ChatTarget.Of(c) is { } target) shell.OpenChat(target);
				}, subtitleView: ShellView.PreviewLine(c, typing), thumb: c.GroupId is { } groupId ? chat.GroupPhotoThumb(groupId) : null);
				// Archived rows get the same context menu the shell builds for every chat, via
				// shell.ChatMenu.
				row.ContextMenu = shell.ChatMenu(c);
				return (UIElement)row;
			})
			.ToArray();
		return Ui.Page("Archived", body: Ui.Section(
			footer: "Archived chats stay here when new messages arrive and don't notify.",
			children: rows));
	}

	/// <summary>Messages someone kept with the star — in one chat, or gathered from every chat — with each chat's
	/// own name beside it. Pressing one opens it in that chat, at that message.</summary>
	public static FrameworkElement Starred(ChatService chat, ShellView shell, string? conversation)
	{
		// Who is in a chat is worked out once, not for every message — a chat full of stars would
		// otherwise look up the same name again and again.
		var names = new Dictionary<string, string>();
		// The map is keyed by PeerId. Archived entries come second, so on a duplicate key their
		// name wins.
		foreach (var c in chat.Conversations.Concat(chat.Archived)) names[c.PeerId] = c.Name;
		// A key missing from the map is tried as a group key and gets that group's latest name;
		// anything else is called "Chat".
		string ChatName(string c) => names.TryGetValue(c, out var n)
			? n
			: MessageStore.GroupIdOf(c) is { } gid && chat.Groups.TryGetValue(gid, out var group)
				? group.Latest.Name
				: "Chat";

		// When one chat is given, the subtitle is that chat's name; otherwise it explains the
		// all-chats view.
		var scope = conversation != null ? ChatName(conversation) : "Messages you starred in any chat. Only you see your stars.";
		// Rows are shown in the reverse of the order chat.Starred returns them.
		var starred = chat.Starred(conversation).Reverse().ToList();
		if (starred.Count == 0)
		{
			return Ui.Page("Starred Messages", scope, body: Ui.Empty("\uE734", "No starred messages", "Right-click a message and choose Star to find it here again."));
		}

		var rows = starred.Select(m =>
		{
			var groupId = MessageStore.GroupIdOf(m.PeerId);
			// Outgoing messages say You. A group message with an author takes that member's name;
			// anything else takes the chat's name.
			var who = m.IsOutgoing ? "You" : groupId != null && m.Author != null
				? chat.MemberName(m.Author, groupId) : ChatName(m.PeerId);
			// In the all-chats view the chat's own name is part of what the row says.
			var context = new List<string> { who };
			// The chat's name is left out when it equals who. A star from a one-to-one chat with
			// Ana therefore reads "Ana · time", not "Ana · Ana · time".
			if (conversation == null && ChatName(m.PeerId) != who) context.Add(ChatName(m.PeerId));
			context.Add(Format.Short(m.Timestamp));
			return Ui.Row(Quote.Preview(m.Text, m.File), string.Join(" · ", context), null,
				() => shell.OpenChatAt(m.PeerId, m.Id));
		}).ToArray();
		return Ui.Page("Starred Messages", scope, body: Ui.Section(children: rows));
	}

	/// <summary>One row for a person or a group: photo, name and a line below it, pressable when given an action.</summary>
	public static FrameworkElement PersonRow(string name, string? subtitle, string? photo, bool isGroup = false,
		Action? onClick = null, UIElement? trailing = null, UIElement? subtitleView = null, byte[]? thumb = null,
		Action<Avatar>? avatarSetup = null)
	{
		var row = new DockPanel { Margin = new Thickness(0, 9, 0, 9) };
		var picture = new Avatar { NameText = name, Size = 40, Photo = photo, IsGroup = isGroup, Thumb = thumb, Margin = new Thickness(0, 0, 12, 0) };
		// Runs after the defaults are set, so the caller can change any of them.
		avatarSetup?.Invoke(picture);
		DockPanel.SetDock(picture, Dock.Left);
		row.Children.Add(picture);
		// The trailing element must be added before the text panel. A DockPanel fills the
		// remaining space with its last child, so the text takes the middle.
		if (trailing is not null) { DockPanel.SetDock(trailing, Dock.Right); row.Children.Add(trailing); }
		var writing = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
		writing.Children.Add(Ui.Text(name, "Headline"));
		// A supplied subtitle view takes precedence over the subtitle string. An empty or null
		// string adds no line.
		if (subtitleView is not null) writing.Children.Add(subtitleView);
		else if (!string.IsNullOrEmpty(subtitle)) writing.Children.Add(Ui.Text(subtitle, "Caption"));
		row.Children.Add(writing);
		// With no action, the plain panel is returned. With one, it is wrapped in a row-styled
		// button named after the person, so assistive tools can announce it.
		if (onClick is null) return row;
		var button = new Button();
		button.Style = Ui.Res<System.Windows.Style>("RowButton");
		button.Content = row;
		System.Windows.Automation.AutomationProperties.SetName(button, name);
		button.Click += (_, _) => onClick();
		return button;
	}

	public static FrameworkElement Contacts(AppServices app, ShellView shell)
	{
		// The account must be in the Ready state when this page is built, or the cast throws.
		var me = (State.Ready)app.Account.Current;
		// The card is built from our own identity keys and display name. It feeds both the card
		// sheet and the invite link.
		var card = new ContactCard(me.Identity.Id, me.Identity.PublicKey, me.Profile.DisplayName, me.Identity.AgreementPublicKey);
			// Only one-to-one chats with a parseable Soltetor ID count as contacts. They are sorted
			// by name without regard to case, in the current culture.
			var people = app.Chat.Conversations
			.Where(c => !c.IsGroup && SoltetorId.Parse(c.PeerId).HasValue)
			.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
			.ToList();

		// Our own card section comes first and shows even when there are no contacts.
		var mine = Ui.Section(null, null, Ui.Row("My contact card", "Your Soltetor ID " + card.Id.Display,
			"\uED14", () => Dialogs.ContactCardSheet(Window.GetWindow(shell), card)),
			Ui.Row("Copy invite link", "Send it by mail or any messenger; it opens a chat with you.",
			"\uE8C8", () => { System.Windows.Clipboard.SetText(card.InviteLink); App.Notify("Invite link copied", "Paste it in a mail or message to someone you want to chat with."); },
			null, null, false));

		if (people.Count == 0)
		{
			return Ui.Page("Contacts", body: new UIElement[] { mine,
				Ui.Empty("\uE77B", "No contacts yet", "People you chat with appear here.") });
		}

		var rows = people.Select(p =>
		{
			var info = SoltetorId.Parse(p.PeerId) is { } pid ? app.Chat.ContactInfo(pid) : null;
			// Gives an empty string when no part is known, and PersonRow then adds no subtitle
			// line.
			var job = string.Join(" · ", new[] { info?.Designation ?? info?.Profession, info?.Company }.Where(x => x is not null)!);
			return PersonRow(p.Name, job, app.Chat.PhotoFile(p.PeerId), false, () =>
			{
				if (ChatTarget.Of(p) is { } target) shell.OpenChat(target);
			}, avatarSetup: picture => QuickCard.Attach(picture, () => PhotoSubject.Person(app.Chat, p.PeerId, p.Name),
						app.Chat, () => { if (ChatTarget.Of(p) is { } target) shell.OpenChat(target); },
							() => { if (ChatTarget.Of(p) is { } target) shell.ShowInfo(target); }));
		}).ToArray();
		return Ui.Page("Contacts", body: new UIElement[] { mine, Ui.Section("On Soltetor", null, rows) });
	}

	public static FrameworkElement Shared(AppServices app, ShellView shell)
	{
		var chat = app.Chat;
		var make = Ui.Button("New Shared Folder", () =>
		{
			// The dialog gives back the new folder's ID, or null. A folder opens only for a
			// non-null ID.
			var id = Dialogs.NewFolderShare(Window.GetWindow(shell), chat, app.Nearby);
			if (id is not null) shell.OpenFolder(id);
		}, "ProminentButton");
		make.VerticalAlignment = VerticalAlignment.Center;

		if (chat.SharedFolders.Count == 0)
		{
			return Ui.Page("Shared", "Folders you share with people. Files stay on members' devices; nothing is uploaded anywhere.", make,
				Ui.Empty("\uE902", "No shared folders", "Share a folder with people or a group. Everyone gets the files, device to device."));
		}

		var rows = chat.SharedFolders.Select(f =>
		{
			// E.g. FileCount 1, MemberCount 3 and no LastActivity give "1 file · 3 people"; a last
			// activity adds its short time.
			var counts = $"{f.FileCount} {(f.FileCount == 1 ? "file" : "files")} · " +
				$"{f.MemberCount} {(f.MemberCount == 1 ? "person" : "people")}" +
				(f.LastActivity is { } when ? " · " + Format.Short(when) : "");
			// A folder with no entry counts as 0 and gets no badge.
			var amount = chat.UnseenFolders.GetValueOrDefault(f.G);
			var unseen = amount > 0 ? Ui.UnseenBadge(amount, amount == 1 ? "1 new file" : $"{amount} new files") : null;
			if (unseen is not null) unseen.Margin = new Thickness(0, 0, 8, 0);
			// Folder shares and other shared entries get different icons. Pressing a row opens it
			// by its G key.
			return Ui.Row(f.Name, counts, f.IsFolderShare ? "\uE902" : "\uE8B7", () => shell.OpenFolder(f.G), unseen);
		}).ToArray();
		return Ui.Page("Shared", "Folders you share with people. Files stay on members' devices; nothing is uploaded anywhere.",
			make, Ui.Section(children: rows));
	}
}
