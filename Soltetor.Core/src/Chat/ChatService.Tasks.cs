/*
 * Runs the chat service's background chores: sending and accepting file drops, ordering remote
 * sends, expiring typing indicators, checking inbox presence and closing idle internet sessions.
 * An outgoing drop is shown first, hashed on a worker thread, then offered through an existing
 * local session or a new connection, and marked failed if it is still connecting after twenty
 * seconds. An incoming drop is accepted only while it is asking; the accept is answered and files
 * are then requested one after another. The static predicates match drops by peer, id, state or
 * file hash. Online is replaced with a new set each time it changes here, and then published.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Soltetor.Core.Calls;
using Soltetor.Core.Identity;
using Soltetor.Core.Internet;
using Soltetor.Core.Session;
using IO = System.IO;

namespace Soltetor.Core.Chat;

public sealed partial class ChatService : IDisposable
{
    private async Task SendDropAsync(List<string> paths, SoltetorId peer, string peerName)
    {
        var drop = new OutgoingDrop(Guid.NewGuid().ToString(), peer, peerName);
        _outgoingDrops.Insert(0, drop);
        PublishDrops();

        // Hashes at most the first 100 paths off the calling thread. For example, three paths
        // where two hold the same bytes and one can't be read leave one file.
        List<(DropFile, string)> list = await Task.Run(() => paths.Take(100)
            .Select(path =>
            {
                try
                {
                    return (Hash(path), path);
                }
                catch
                {
                    // The default tuple has a null file, so the Where below removes the unreadable
                    // path.
                    return default((DropFile, string));
                }
            })
            .Where(f => f.Item1 != null)
            .DistinctBy(f => f.Item1.Sha256)
            .ToList());

        if (list.Count == 0)
        {
            FinishDrop(drop, DropState.Failed, "Couldn't read the files");
            return;
        }

        drop.Files = list.Select(h => h.Item1).ToList();
        // Maps each hash back to its path so a requested file can be found by hash; the DistinctBy
        // above keeps the keys unique, so ToDictionary can't throw.
        drop.Sources = list.ToDictionary(h => h.Item1.Sha256, h => h.Item2);
        await AttachDrop(drop, KnownKey(peer));
    }

    /// <summary>
    /// Shows a drop whose files are hashed and offers it. The key, the peer's public key when one is
    /// known here, is not checked again: the session that takes the offer has proved the peer's id.
    /// </summary>
    private async Task AttachDrop(OutgoingDrop drop, byte[]? key)
    {
        // SendDropAsync has already inserted the drop, so this check keeps it from being listed
        // twice.
        if (!_outgoingDrops.Contains(drop)) _outgoingDrops.Insert(0, drop);
        drop.State = DropState.Connecting;
        PublishDrops();

        SecureSession session = LocalSession(drop.Peer);
        if (session != null)
        {
            OfferDrop(drop, session);
        }
        else
        {
            Connect(drop.Peer);
        }

        // The drop is failed only if nothing has moved it out of Connecting during the wait, such
        // as an offer reaching the peer.
        await Task.Delay(TimeSpan.FromSeconds(20.0));
        if (drop.State == DropState.Connecting)
        {
            FinishDrop(drop, DropState.Failed, drop.PeerName + " isn't reachable on this Wi-Fi");
        }
    }

    private async Task AcceptDropAsync(string id)
    {
        IncomingDrop drop = _incomingDrops.FirstOrDefault(d => d.Offer.Id == id);
        // An unknown id, or a drop that was already accepted or failed, is ignored, so a repeated
        // accept does nothing.
        if (drop == null || drop.State != DropState.Asking)
        {
            return;
        }

        SecureSession session = LocalSession(drop.Peer);
        if (session == null)
        {
            drop.State = DropState.Failed;
            drop.Problem = drop.Offer.From + " isn't on this Wi-Fi any more";
            PublishDrops();
            return;
        }

        drop.State = DropState.Moving;
        PublishDrops();

        try
        {
            // A failed answer is swallowed; the file requests below still go through the same
            // session.
            await session.SendAsync(new SessionMessage.DropAnswer(id, true), default(CancellationToken));
        }
        catch
        {
        }

        await RequestNextDropFile(drop, session);
    }

    private static bool IsPendingOutgoing(OutgoingDrop d, SoltetorId peer)
    {
        if (d.Peer == peer)
        {
            DropState state = d.State;
            // Connecting, Waiting and Moving count as pending; finished or failed drops don't.
            return state == DropState.Connecting || state == DropState.Waiting || state == DropState.Moving;
        }
        return false;
    }

    private static bool IsMovingIncoming(IncomingDrop d, SoltetorId peer)
    {
        return d.Peer == peer && d.State == DropState.Moving;
    }

    private Task ResumeIncomingDrop(IncomingDrop drop, SecureSession session)
    {
        return RequestNextDropFile(drop, session);
    }

    private static bool IsIncomingOffer(IncomingDrop d, DropOffer offer, SoltetorId peer)
    {
        return d.Offer.Id == offer.Id && d.Peer == peer;
    }

    private static bool IsIncomingView(DropView d, DropOffer offer)
    {
        return d.Id == offer.Id && !d.IsOutgoing;
    }

    private static bool IsAnsweredOutgoing(OutgoingDrop d, SessionMessage.DropAnswer answer, SoltetorId peer)
    {
        return d.Id == answer.Id && d.Peer == peer;
    }

    private static bool IsMovingOutgoingWith(OutgoingDrop d, SoltetorId peer, string sha256)
    {
        return d.Peer == peer && d.State == DropState.Moving && d.Sources.ContainsKey(sha256);
    }

    private static bool IsMovingIncomingWanting(IncomingDrop d, SoltetorId peer, string sha256)
    {
        // A file is still wanted only if it is not yet saved and the offer lists its hash.
        if (d.Peer == peer && d.State == DropState.Moving && !d.Saved.ContainsKey(sha256))
        {
            return d.Offer.Files.Any(f => f.Sha256 == sha256);
        }
        return false;
    }

    private ContentStore.AppendResult AppendChunk(DropFile file, SessionMessage.FileChunk chunk)
    {
        // The store gets the file's declared size along with the chunk index and data.
        return Content.Append(file.Sha256, chunk.Index, chunk.Data, file.Size);
    }

    private async Task SendDropFileAsync(OutgoingDrop drop, DropFile file, int fromChunk, SecureSession session, string path, CancellationTokenSource cancel)
    {
        try
        {
            await FileTransfer.SendFileChunksAsync(
                file.Sha256,
                file.Size,
                fromChunk,
                session,
                _ => new ChunkReader(path),
                sent => _loop.Run(() =>
                {
                    drop.Sent[file.Sha256] = sent;
                    PublishDrops();
                }),
                cancel.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            CoreLog.W(Tag, "Sending a dropped file stopped: " + ex.Message);
        }
    }

    private async Task ChainFarSendAsync(Task previous, Func<Task> work)
    {
        try
        {
            // A fault in the previous send is ignored, so one failure doesn't stop later sends;
            // each still starts only after the one before it ends.
            await previous;
        }
        catch
        {
        }

        try
        {
            await work();
        }
        catch (Exception ex)
        {
            CoreLog.W(Tag, "Far send failed: " + ex.Message);
        }
        finally
        {
            // Runs whether the work succeeded or threw, so the in-flight count falls once per
            // chained send.
            _farInFlight--;
        }
    }

    private async Task ExpireTypingAsync(SoltetorId peer, long until, bool wasOnline)
    {
        await Task.Delay(5100);
        // A newer typing event stores a different until, so this stale timer leaves it alone.
        if (TypingUntil.GetValueOrDefault(peer) != until)
        {
            return;
        }
        StopTyping(peer);
        // The peer is taken out of Online only if it was offline when typing began.
        if (!wasOnline && Online.Contains(peer))
        {
            Online = Online.Where(p => p != peer).ToHashSet();
        }
        Publish();
    }

    private async Task CheckInboxPresenceAsync(SoltetorId peer, InboxConnection inbox, byte[] key)
    {
        bool? present = await inbox.PresenceAsync(Inbox.Id(key), null);
        // A null answer, or one from an inbox that has since been replaced, is dropped as stale.
        if (present is not bool isPresent || !ReferenceEquals(_inbox, inbox))
        {
            return;
        }
        // Nothing is published when presence already matches Online.
        if (isPresent == Online.Contains(peer))
        {
            return;
        }

        HashSet<SoltetorId> online;
        if (isPresent)
        {
            online = new HashSet<SoltetorId>(Online);
            online.Add(peer);
        }
        else
        {
            online = Online.Where(p => p != peer).ToHashSet();
        }
        Online = online;
        Publish();
    }

    private async Task WatchIdleAsync(SoltetorId peer, SecureSession session)
    {
        while (!session.IsClosed)
        {
            await Task.Delay(TimeSpan.FromSeconds(10.0));
            // The session counts as busy while this peer has unfinished work or a send stream uses
            // this session; ClosesForIdle makes the final choice every ten seconds.
            bool busy = HasUnfinishedWork(peer)
                || _sendStreams.Values.Any(s => ReferenceEquals(s.Item1, session));
            if (ClosesForIdle(session, busy))
            {
                CoreLog.I(Tag, "Internet session with " + peer.Raw + " is idle; closing");
                session.Close();
                return;
            }
        }
    }
}
