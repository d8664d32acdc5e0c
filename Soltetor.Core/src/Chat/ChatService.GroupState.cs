/*
 * Keeps group chains in step across members. A local change is saved, logged as events and pushed
 * to every old and new member; a received chain is checked, saved and relayed the same way.
 * Connected members get the chain over their latest session. Others are marked owed, woken through
 * the server with a far packet where it fits, and get an internet session started. SendGroupsFar
 * later resends owed chains whose member, group and version key is not yet in _groupsSentFar. Each
 * member is sent only chain.VisibleTo(member), and nothing when that is null.
 */
namespace Soltetor.Core.Chat;

using Session;

public sealed partial class ChatService
{
	/// <summary>
	/// Returns false when SaveGroup throws or refuses the chain, before any event or send. Members
	/// of the previous and the new latest version are merged into one set, so someone just removed
	/// is still told; our own id is skipped.
	/// </summary>
	bool ApplyOwnGroupChange(Group.GroupChain chain)
	{
		(bool ok, Group.GroupChain? previous, bool forked) stored;
		try { stored = SaveGroup(chain); } catch { return false; }
		if (!stored.ok)
			return false;
		AddGroupEvents(chain, stored.previous);
		Reload();
		foreach (var member in (stored.previous?.Latest.Members ?? []).Concat(chain.Latest.Members)
			.Select(m => m.SoltetorId).Where(id => id is not null && id != _identity?.Id).Select(id => id!.Value).ToHashSet())
			SendGroupState(chain, member);
		return true;
	}

	void SendGroupState(Group.GroupChain chain, Identity.SoltetorId member)
	{
		if (_sessions.TryGetValue(member, out var sessions) && sessions.Count > 0)
		{
			var mine = chain.VisibleTo(member);
			if (mine is not null) Fire(sessions[^1], new SessionMessage.GroupState(ChainToWire(mine)));
			return;
		}
		// Not connected: wake them on their own server, or open a session where it can't carry the state.
		_groupStateOwed.Add(member);
		Connect(member);
		SendGroupFar(chain, member);
		StartInternetSession(member);
	}

	void SendGroupFar(Group.GroupChain chain, Identity.SoltetorId member, bool wake = true)
	{
		var their = chain.VisibleTo(member);
		if (their is null) return;
		var packet = new SessionMessage.GroupState(ChainToWire(their));
		if (!Internet.FarPacket.Fits(packet)) return;
		if (!SendFar(packet, member, wake)) return;
		// Recorded only after SendFar succeeds, with the same key SendGroupsFar builds, so that
		// version is not sent to this member again.
		_groupsSentFar.Add($"{member.Raw} {their.GroupId} {their.Latest.V}");
		// Folder ops go only to members of a folder share, page by page, without waking the member
		// a second time.
		if (!their.Latest.IsFolderShare || their.Latest.Member(member) is null) return;
		foreach (var page in Group.Folder.Pages(FolderOps(chain.GroupId), FarFolderPage))
			SendFar(new SessionMessage.FolderOps(chain.GroupId, OpsToWire(page)), member, wake: false);
	}

	// A connected session takes over from these the moment it opens.
	void SendGroupsFar()
	{
		if (_identity is null || !ServerConnected) return;
		foreach (var member in _groupStateOwed.ToList())
		{
			if (_sessions.ContainsKey(member) || !CanReachFar(member)) continue;
			foreach (var chain in Groups.Values)
			{
				var for_them = chain.VisibleTo(member);
				if (for_them is not null
					&& !_groupsSentFar.Contains($"{member.Raw} {for_them.GroupId} {for_them.Latest.V}"))
					SendGroupFar(chain, member, wake: false);
			}
		}
	}

	void ReceiveGroupState(Group.GroupChain chain, Session.SecureSession session) =>
		ReceiveGroupState(chain, session.RemoteId,
			mine => Fire(session, new SessionMessage.GroupState(ChainToWire(mine))));

	void ReceiveGroupState(Group.GroupChain chain, Identity.SoltetorId from, Action<Group.GroupChain> sendBack)
	{
		if (_identity?.Id is not { } myId) return;
		if (!chain.IsValid)
		{
			// Our copy stops here but theirs goes further, so we don't hold what
			// they hold. Say so.
			if (Groups.TryGetValue(chain.GroupId, out var ours)
				&& ours.IsPrefixOf(chain) && chain.Versions.Count > ours.Versions.Count)
				NoteUpdateNeeded(chain.GroupId);
			return;
		}
		// A chain that never listed us at any version is ignored.
		if (!chain.Versions.Any(v => v.Members.Any(m => m.SoltetorId == myId))) return;
		(bool ok, Group.GroupChain? previous, bool forked) result = SaveGroup(chain);
		if (!result.ok)
		{
			// A refused chain that differs from ours gets our copy sent back, as the sender may
			// see it.
			if (Groups.TryGetValue(chain.GroupId, out var mine) && !mine.Equals(chain)
				&& mine.VisibleTo(from) is { } back)
				sendBack(back);
			return;
		}
		CoreLog.I(Tag, result.forked
			? $"Group {chain.GroupId}: switched to the fork's winner at version {chain.Latest.V}"
			: $"Group {chain.GroupId} now at version {chain.Latest.V}");
		// After a fork, only the versions before the fork point count as already seen. With forkAt
		// 4, Take(3) keeps three old versions, so AddGroupEvents writes events from index 3 on. An
		// empty base becomes null, so events start from version 0.
		var before = result.forked && result.previous is { } old && old.ForkAt(chain) is { } forkAt
			? new Group.GroupChain(old.Versions.Take(forkAt - 1).ToList())
			: result.previous;
		AddGroupEvents(chain, before?.Versions is { Count: > 0 } ? before : null);
		Groups = new Dictionary<string, Group.GroupChain>(Groups) { [chain.GroupId] = chain };
		if (result.previous is null && chain.Latest.IsFolderShare && chain.Latest.Member(myId) is not null)
			Notify?.Invoke(new Alert(chain.Latest.Name,
				$"{MemberName(chain.Versions[0].By, chain.GroupId)} shared this folder with you",
				null, chain.GroupId, false, false, null));
		foreach (var id in (result.previous?.Latest.Members ?? []).Concat(chain.Latest.Members)
			.Select(m => m.SoltetorId).Where(id => id is not null && id != myId).Select(id => id!.Value).ToHashSet())
		{
			if (!_sessions.TryGetValue(id, out var sessions) || sessions.Count == 0) continue;
			var for_them = chain.VisibleTo(id);
			if (for_them is not null) Fire(sessions[^1], new SessionMessage.GroupState(ChainToWire(for_them)));
		}
		RetryFolderFetches();
		FetchGroupPhotos();
		foreach (var id in chain.Latest.Members.Select(m => m.SoltetorId))
			if (id is { } peer) Deliver(peer);
	}

	void NoteUpdateNeeded(string g)
	{
		// Only the first call for a group inserts the note and reloads.
		if (!_updateNoted.Add(g)) return;
		Try(() => _store.InsertGroupEvent(g, g + "-update-needed",
			"Update Soltetor to see this group's latest changes", Rules.NowMs()), "group note");
		Reload();
	}

	void AddGroupEvents(Group.GroupChain chain, Group.GroupChain? previous)
	{
		if (_identity?.Id is not { } myId) return;
		for (var n = previous?.Versions.Count ?? 0; n < chain.Versions.Count; n++)
		{
			var events = chain.Events(n, myId);
			for (var i = 0; i < events.Count; i++)
			{
				// The id joins the group, the version number and the event's position, such as
				// "g-v5-0", so the same version gives the same ids each time.
				var id = $"{chain.GroupId}-v{chain.Versions[n].V}-{i}";
				var text = events[i];
				Try(() => _store.InsertGroupEvent(chain.GroupId, id, text, Rules.NowMs()), "group event");
			}
		}
	}
}
