namespace Soltetor.Core.Chat;

using System.Linq;
using Group;
using Identity;
using Session;

public sealed partial class ChatService
{
	/// <summary>What adding a file to a folder came to. Duplicate names where the same bytes already are.</summary>
	public abstract record FolderAddResult
	{
		public sealed record Added : FolderAddResult;
		public sealed record Duplicate(string Name) : FolderAddResult;
		public sealed record Failed : FolderAddResult;
	}

	public IReadOnlyList<Group.FolderFile> FolderFiles(string g) => Group.Folder.Files(FolderOps(g));
	public IReadOnlyList<Group.FolderDir> FolderDirs(string g) => Group.Folder.Folders(FolderOps(g));

	public bool CanChangeFolder(string g) =>
		_identity is { } me && Groups.TryGetValue(g, out var chain) && chain.Latest.IsWriter(me.Id.Raw);

	// A file already in the folder comes back as Duplicate with where it was found;
	// Failed covers a file that can't be read.
	public async Task<FolderAddResult> AddToFolder(string g, string path,
		Group.FolderFile? replacing = null, string? dir = null, MediaInfo? preview = null)
	{
		FileAttachment file;
		try
		{
			file = await Task.Run(() => ImportFile(path) with { Media = preview });
		}
		catch (Exception ex)
		{
			CoreLog.E(Tag, "Couldn't add to folder", ex);
			return new FolderAddResult.Failed();
		}
		return await _loop.Invoke<FolderAddResult>(() =>
		{
			if (_identity is not { } me || !CanChangeFolder(g) || !Groups.TryGetValue(g, out var chain))
				return new FolderAddResult.Failed();
			// Files are matched by content hash, not by name, so the same bytes under another name
			// still count as a duplicate.
			var dupe = FolderFiles(g).FirstOrDefault(f => f.File.Sha256 == file.Sha256);
			if (dupe is not null)
				return new FolderAddResult.Duplicate(dupe.Path);
			ApplyOwnFolderOp(Group.FolderOp.Add(chain, me, file, replacing?.Id, dir));
			return new FolderAddResult.Added();
		});
	}

	public Task<bool> MoveInFolder(string g, Group.FolderFile file, string path) =>
		_loop.Invoke(() =>
		{
			if (_identity is not { } me || !CanChangeFolder(g) || path == file.Path) return false;
			var op = Group.FolderOp.Move(file, path, Groups[g], me);
			if (op is null) return false;
			ApplyOwnFolderOp(op);
			return true;
		});

	public Task<bool> CreateFolder(string g, string path) =>
		_loop.Invoke(() =>
		{
			if (_identity is not { } me || !CanChangeFolder(g)) return false;
			if (!Group.Folder.IsValidDir(path) ||
				Group.Folder.AllDirs(FolderFiles(g), FolderDirs(g)).Contains(path)) return false;
			ApplyOwnFolderOp(Group.FolderOp.MakeFolder(path, Groups[g], me));
			return true;
		});

	// Nothing moves onto a folder that's already there.
	public Task<bool> MoveFolder(string g, string path, string newPath) =>
		_loop.Invoke(() =>
		{
			if (_identity is not { } me || !CanChangeFolder(g)) return false;
			// Stops a move onto a folder that already exists, whether that folder is explicit or
			// only implied by file paths.
			if (Group.Folder.AllDirs(FolderFiles(g), FolderDirs(g)).Contains(newPath)) return false;
			var ops = Group.FolderOp.MoveFolder(path, newPath, FolderFiles(g), FolderDirs(g),
				Groups[g], me);
			if (ops is null) return false;
			foreach (var op in ops) ApplyOwnFolderOp(op);
			return true;
		});

	// The files in it come out too, and folders nested under it.
	public void DeleteFolder(string g, string path)
	{
		_loop.Run(() =>
		{
			if (_identity is not { } me || !CanChangeFolder(g)) return;
			foreach (var op in Group.FolderOp.RemoveFolder(path,
				FolderFiles(g), FolderDirs(g), Groups[g], me))
				ApplyOwnFolderOp(op);
		});
	}

	public void RemoveFromFolder(string g, Group.FolderFile file)
	{
		_loop.Run(() =>
		{
			if (_identity is not { } me || !CanChangeFolder(g)) return;
			ApplyOwnFolderOp(Group.FolderOp.Remove(file.Id, Groups[g], me));
		});
	}

	public Task<bool> SetFolderReadOnly(string g, string member, bool readOnly)
	{
		if (!Groups.TryGetValue(g, out var chain))
			return Task.FromResult(false);
		var readonlyList = (chain.Latest.Readonly ?? []).ToHashSet();
		if (readOnly) readonlyList.Add(member);
		else readonlyList.Remove(member);
		// Sorted ordinally so every member builds the same list for the same set.
		return UpdateGroup(g, @readonly: readonlyList.OrderBy(x => x, StringComparer.Ordinal).ToList());
	}

	void DownloadAllFolderFiles()
	{
		if (!AutoDownloadFolders) return;
		foreach (var folder in SharedFolders)
			foreach (var file in FolderFiles(folder.G))
				if (!file.File.IsImage && !Content.HasFile(file.File.Sha256) &&
					!_folderFetches.ContainsKey(file.File.Sha256))
					Download(file, folder.G);
	}

	public void Download(Group.FolderFile file, string g) =>
		_loop.Run(() =>
		{
			var sha = file.File.Sha256;
			if (Content.HasFile(sha) || _folderFetches.ContainsKey(sha)) return;
			// Asking again clears the unavailable mark, so the file counts as pending again.
			UnavailableFiles = UnavailableFiles.Where(s => s != sha).ToHashSet();
			_unavailable.Remove(sha);
			if (file.File.Size == 0)
			{
				// No bytes to ask anyone for.
				Content.StoreEmpty(sha);
				Reload();
				return;
			}
			_incomingSizes[sha] = file.File.Size;
			// The fetch starts with an empty tried set and no source. From stays null until a peer
			// is asked directly.
			_folderFetches[sha] = new FetchState(g, SoltetorId.Parse(file.AddedBy), new ImmutableSet(), null, false, null, 0);
			RequestFolderFile(sha);
			Publish();
		});

	public bool IsDownloading(string sha256) => _folderFetches.Snapshot.ContainsKey(sha256);

	public float? FolderProgress(string sha256) =>
		Transfers.Where(p => p.Key.EndsWith("/" + sha256, StringComparison.Ordinal))
			.Select(p => (float?)p.Value)
			.FirstOrDefault();

	void RequestFolderFile(string sha256)
	{
		// A fetch already waiting on a direct source is not asked for again.
		if (!_folderFetches.TryGetValue(sha256, out var fetch) || fetch.From is not null) return;
		if (!Groups.TryGetValue(fetch.G, out var chain)) { GiveUpFetch(sha256, fetch); return; }
		var me = _identity?.Id;
		var members = chain.Latest.Members.Select(m => m.SoltetorId).OfType<SoltetorId>().ToList();
		// The author is tried first, but only while they are still a member. Distinct then drops
		// their second entry. Members already tried are not asked again.
		var sources = fetch.Author is { } author && members.Contains(author) ? new[] { author } : Array.Empty<SoltetorId>();
		var reachable = sources.Concat(members).Distinct().Where(p => CanReach(p) && !fetch.Tried.Contains(p)).ToList();
		var direct = reachable.Cast<SoltetorId?>().FirstOrDefault(p => _sessions.ContainsKey(p!.Value));
		if (direct is { } p)
		{
			// Only a session whose peer supports chunked transfer is used here. Otherwise the code
			// falls through to the general fetch.
			var session = _sessions[p].LastOrDefault(s => s.PeerSupports(Abilities.Chunked));
			if (session is not null)
			{
				_folderFetches[sha256] = fetch with { From = p };
				_chunkSources[sha256] = p;
				// Falls back to 1 when the size is unknown. A size of 0 never gets here, because
				// Download stores those directly.
				var size = _incomingSizes.GetValueOrDefault(sha256, 1L);
				_loop.Launch(() => session.Ask(new SessionMessage.Want([sha256]), puts =>
				{
					AcceptPuts(puts, p, sha256, size);
					return Task.CompletedTask;
				}));
				WatchFetch(sha256, p);
				return;
			}
		}
		if (reachable.Count == 0) { GiveUpFetch(sha256, fetch); return; }
		// Connections are opened to at most the first three reachable members.
		foreach (var peer in reachable.Take(3)) Connect(peer);
		var first = reachable[0];
		if (fetch.Trying != first)
		{
			_folderFetches[sha256] = fetch = fetch with { Trying = first, TryingSince = Rules.NowMs() };
			// A member who doesn't connect in time counts as tried, and the next one is asked.
			_loop.Launch(() => WatchFolderFileAsync(sha256, first));
		}
		if (ServerConnected && _internet is not null && AddressLookup(first) is null)
		{
			if (PeerKey(first) is null) FetchKey(first);
			StartInternetSession(first, false, true);
		}
		_loop.Launch(async () =>
		{
			var from = await FetchFile(new FileAttachment(sha256, "",
				_incomingSizes.GetValueOrDefault(sha256), ""), reachable[0], reachable.Skip(1).ToList(), sha256);
			if (from is null) { GiveUpFetch(sha256, fetch); return; }
			// On success this runs again, so the fetch state can be settled.
			if (Content.File(sha256) is not null) RequestFolderFile(sha256);
		});
	}

	void WatchFetch(string sha256, SoltetorId source)
	{
		var asked = Rules.NowMs();
		_loop.Launch(async () =>
		{
			await Task.Delay(Rules.ChunkAnswerTimeoutMs);
			if (!_folderFetches.TryGetValue(sha256, out var fetch)
				|| fetch.From != source || fetch.TryingSince > asked) return;
			_folderFetches[sha256] = fetch with
			{
				Tried = fetch.Tried.With(source),
				TryingSince = null,
				From = null,
			};
			RequestFolderFile(sha256);
		});
	}

	void GiveUpFetch(string sha256, FetchState fetch)
	{
		_folderFetches.Remove(sha256);
		// The tried set is cleared, so a later retry can ask every member again.
		_unavailable[sha256] = fetch with { Tried = new ImmutableSet(), From = null };
		UnavailableFiles = UnavailableFiles.Append(sha256).ToHashSet();
		CoreLog.I(Tag, "No member we can reach has " + sha256);
		Publish();
	}

	void RetryUnavailableWith(SoltetorId peer) => RetryUnavailable(peer);

	/// <summary>Whether a member can be reached now: over a session, at a nearby address, or through the
	/// server over the internet. Never this device's own id.</summary>
	bool CanReach(SoltetorId peer) => peer != _identity?.Id && !IsBlocked(peer) && !HasLeft(peer)
		&& (_sessions.ContainsKey(peer) || AddressLookup(peer) is not null || (ServerConnected && _internet is not null));

	/// <summary>The general fetch: waits up to the source timeout for a session with any of the members,
	/// then asks the first that has one. The member asked, or null where none connected in time.</summary>
	async Task<SoltetorId?> FetchFile(FileAttachment file, SoltetorId first, List<SoltetorId> rest, string sha256)
	{
		var since = Rules.NowMs();
		while (true)
		{
			// A fetch that was settled, or given a source some other way, needs nothing more here.
			if (!_folderFetches.TryGetValue(sha256, out var fetch) || fetch.From is not null) return fetch?.From ?? first;
			var peer = rest.Prepend(first).Cast<SoltetorId?>()
				.FirstOrDefault(p => _sessions.TryGetValue(p!.Value, out var list) && list.Count > 0);
			if (peer is { } p)
			{
				var session = _sessions[p][^1];
				if (session.PeerSupports(Abilities.Chunked)) { RequestFolderFile(sha256); return p; }
				// A peer that can't answer a Want is asked for the chunks directly, and watched for a stall.
				_folderFetches[sha256] = fetch with { From = p };
				_chunkSources[sha256] = p;
				var asked = Rules.NowMs();
				_loop.Launch(() => WatchTransferAsync(sha256, asked, p));
				await RequestFolderChunksAsync(session, p, sha256, file.Size);
				return p;
			}
			if (FolderFetch.SourceTimedOut(since, Rules.NowMs())) return null;
			await Task.Delay(1000);
		}
	}

	/// <summary>The answer to a Want. Where the member holds the file, its chunks are asked for from what
	/// is here already, and a stall moves on to the next member; otherwise the member counts as tried.</summary>
	void AcceptPuts(SessionMessage.Puts puts, SoltetorId from, string sha256, long size)
	{
		if (!_folderFetches.TryGetValue(sha256, out var fetch) || fetch.From != from) return;
		var session = _sessions.GetValueOrDefault(from)?.LastOrDefault(s => s.PeerSupports(Abilities.Chunked));
		if (session is null || !puts.Have.Contains(sha256))
		{
			_folderFetches[sha256] = fetch with { Tried = fetch.Tried.With(from), From = null };
			RequestFolderFile(sha256);
			return;
		}
		// A later TryingSince tells WatchFetch that the member answered.
		var answered = Rules.NowMs();
		_folderFetches[sha256] = fetch with { TryingSince = answered };
		_loop.Launch(() => RequestFolderChunksAsync(session, from, sha256, size));
		_loop.Launch(() => WatchTransferAsync(sha256, answered, from));
	}
}
