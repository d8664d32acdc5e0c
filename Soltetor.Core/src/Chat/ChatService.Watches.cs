using Soltetor.Core.Identity;
using Soltetor.Core.Session;

namespace Soltetor.Core.Chat;

public sealed partial class ChatService : IDisposable
{
    /// <summary>
    /// Offers unacknowledged messages by the far route when they are due, and closes a session
    /// that stays silent while messages still wait for a receipt.
    /// </summary>
    async Task WatchReceiptsAsync(SecureSession session, SoltetorId peer, IReadOnlySet<string> ids, long sentAt)
    {
        List<StoredMessage> Pending()
        {
            // A store failure counts as nothing pending, which ends the watch instead of throwing
            // from a fire-and-forget task.
            try
            {
                return _store.PendingOutgoing(peer)
                    .Where(m => ids.Contains(m.Id) && m.State == MessageState.Pending).ToList();
            }
            catch
            {
                return [];
            }
        }

        await Task.Delay(TimeSpan.FromMilliseconds(AckWatchdog.AckTimeoutMs));
        var pending = Pending();
        var due = AckWatchdog.Due(sentAt, Rules.NowMs(), pending.Count == 0, false, ServerConnected);
        if (due.Far)
        {
            if (CanReachFar(peer))
                foreach (var message in pending)
                    SendFar(Outgoing(message, null), peer, null, false, null, null);
            else
                FetchKey(peer);
        }
        if (pending.Count == 0 || session.IsClosed) return;
        await Task.Delay(TimeSpan.FromSeconds(3));
        // The session is closed only if it has been silent for 6 s and some message of this batch
        // still lacks a receipt.
        if (session.IsClosed || session.Silence < TimeSpan.FromSeconds(6) || Pending().Count == 0) return;
        CoreLog.I(Tag, $"No receipt from {peer.Raw} in 6 s; closing the session");
        session.Close();
    }

    /// <summary>
    /// Shows how much of a file has already arrived, then asks the source for the rest.
    /// </summary>
    async Task RequestFolderChunksAsync(SecureSession session, SoltetorId source, string sha256, long size)
    {
        var have = await Task.Run(() => Content.ReceivedChunks(sha256));
        // Progress is the received chunk count times 64000 bytes over the file size; 10 chunks of
        // a 1,280,000-byte file give 0.5. Math.Max keeps a zero size from dividing by zero.
        SetTransfer(TransferKey(source, sha256), (float)((double)have * ContentStore.ChunkSize / Math.Max(1L, size)));
        try
        {
            await session.SendAsync(new SessionMessage.FileRequest(sha256, have), CancellationToken.None);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Tries the next member when the member first asked for a file has not connected in time.
    /// </summary>
    async Task WatchFolderFileAsync(string sha256, SoltetorId first)
    {
        await Task.Delay(TimeSpan.FromSeconds(30));
        if (!_folderFetches.TryGetValue(sha256, out var fetch) || fetch.From != null) return;
        if (_sessions.ContainsKey(first) || _internet?.IsConnecting(first) == true)
        {
            // A member still connecting gets another request until its source timeout passes.
            if (!FolderFetch.SourceTimedOut(fetch.TryingSince ?? 0, Rules.NowMs()))
            {
                RequestFolderFile(sha256);
                return;
            }
        }
        CoreLog.I(Tag, $"{first.Raw} didn't connect for {sha256}; asking the next member");
        // The silent member is added to Tried so the next request picks someone else; the record
        // is replaced, not mutated.
        _folderFetches[sha256] = fetch with { Tried = new(fetch.Tried.Append(first)) };
        RequestFolderFile(sha256);
        Publish();
    }

    /// <summary>
    /// Moves on to the next member when a copy stops coming.
    /// </summary>
    async Task WatchTransferAsync(string sha256, long asked, SoltetorId source)
    {
        while (true)
        {
            await Task.Delay(30_000);
            if (!_folderFetches.TryGetValue(sha256, out var fetch) || fetch.From != source) return;
            // The stall clock starts at the request time until a first chunk arrives, so a source
            // that never sends is still dropped after 30 s.
            long last = Math.Max(asked, _lastChunkAt.GetValueOrDefault(sha256));
            if (Rules.NowMs() - last < 30_000) continue;
            CoreLog.I(Tag, $"No chunk of {sha256} from {source.Raw} in 30 s; asking the next member");
            _folderFetches[sha256] = fetch with
                { Tried = new(fetch.Tried.Append(source)), From = null };
            // Clearing the entry removes the stalled source's progress before another member is
            // asked.
            SetTransfer(TransferKey(source, sha256), null);
            RequestFolderFile(sha256);
            Publish();
            return;
        }
    }
}
