/*
 * Dispatches each message that arrives on a secure session. Sessions with the user's own other
 * devices only record that device's id from a Profile. For anyone else, the message must first get
 * past contact, block and left checks; then a Left is handled, then any file drop, then a switch
 * on the message type. The switch updates the store, the transfer maps and the folder fetches, and
 * often replies on the same session with Fire. Cases that break, and exceptions caught in the
 * switch, end with Reload; cases that return skip it.
 */
using Soltetor.Core.Group;
using Soltetor.Core.Identity;
using Soltetor.Core.Session;

namespace Soltetor.Core.Chat;

/// <summary>The chat brain: sessions ↔ store ↔ UI.</summary>
public sealed partial class ChatService : IDisposable {
  /// <summary>Why starting a chat from an address failed.</summary>
  public enum StartChatError { Invalid, OwnId, NotFound, Unreachable }

  /// <summary>Starting a chat from an address failed, for <see cref="Reason"/>.</summary>
  public sealed class StartChatException(StartChatError reason) : Exception(reason.ToString()) {
    public StartChatError Reason { get; } = reason;
  }

  /// <summary>
  /// Handles one incoming message. Failures inside the switch are logged and not rethrown.
  /// </summary>
  private async Task HandleAsync(SecureSession session, SessionMessage message) {
    var peer = session.RemoteId;
    // A Profile naming a different device id is recorded against the session and raised through
    // OwnDeviceSeen; nothing else from own devices is processed.
    if (IsOwnDevice(session)) {
      if (message is SessionMessage.Profile own && own.Device is { } ownDevice && ownDevice.Id != _device.Id) {
        _ownDeviceOf[session] = ownDevice.Id;
        OwnDeviceSeen?.Invoke(ownDevice);
      }
      return;
    }
    // A message from a non-contact goes on only if DropGate allows it for the peer's drop-file
    // setting.
    if (!IsContact(peer) && !DropGate.Allows(message, DropFilesWith(peer))) return;
    // Once a peer has left, later messages from it are ignored, including another Left. A session
    // may already be open from before a block, so a blocked peer's messages are dropped here too.
    if (HasLeft(peer) || IsBlocked(peer)) return;
    // Left is handled before HeardFrom, so leaving does not count as fresh contact.
    if (message is SessionMessage.Left) {
      ReceiveLeft(peer);
      Reload();
      return;
    }
    // Typing alone does not mark the peer as heard from.
    if (message is not SessionMessage.Typing) HeardFrom(peer);
    try {
      // A true result means the drop logic took the message. A throw here returns without Reload.
      if (await HandleDrop(message, session)) return;
    } catch (Exception e) {
      CoreLog.E(Tag, "Couldn't handle a drop", e);
      return;
    }
    try {
      switch (message) {
        // Group text is accepted only from a member and only if valid. The Delivered ack carries
        // the group so it can be matched per group on the sender's side.
        case SessionMessage.Text t when t.Group != null:
          if (!IsMember(peer, t.Group)) return;
          if (!ValidText(t)) return;
          _store.InsertIncomingGroupMessage(t.Group, t.Id, peer, t.Body, t.Ts, t.Re, t.Forwarded, t.Preview);
          Fire(session, new SessionMessage.Ack(t.Id, SessionMessage.AckState.Delivered, Group: t.Group));
          if (IsLooking(MessageStore.GroupConversation(t.Group))) ReadOnArrival(_active!);
          break;
        // A direct text makes sure a conversation exists, acknowledges delivery and clears that
        // peer's typing indicator.
        case SessionMessage.Text t:
          if (!ValidText(t)) return;
          var inserted = _store.InsertIncoming(t.Id, peer, t.Body, t.Ts, t.Re, t.Forwarded, t.Preview);
          EnsureConversation(session, inserted);
          Fire(session, new SessionMessage.Ack(t.Id, SessionMessage.AckState.Delivered));
          StopTyping(peer);
          if (IsLooking(peer.Raw)) ReadOnArrival(peer.Raw);
          break;
        // Deleted confirms a deletion. Read maps to MessageState.Read, and any other state maps to
        // Delivered.
        case SessionMessage.Ack ack when ack.Group != null:
          if (ack.State == SessionMessage.AckState.Deleted) _store.GroupDeleteAcknowledged(ack.Group, ack.Id, peer);
          else _store.GroupMessageAcknowledged(ack.Group, ack.Id, peer, ack.State == SessionMessage.AckState.Read ? MessageState.Read : MessageState.Delivered);
          break;
        case SessionMessage.Ack ack:
          if (ack.State == SessionMessage.AckState.Deleted) _store.DeleteAcknowledged(ack.Id, peer);
          else _store.AdvanceOutgoing(ack.Id, peer, ack.State == SessionMessage.AckState.Read ? MessageState.Read : MessageState.Delivered);
          break;
        case SessionMessage.Delete del when del.Group != null:
          // The peer counts if any version of the group's chain lists it, not only the latest one.
          if (!Groups.TryGetValue(del.Group, out var chain) || !chain.Versions.Any(v => v.Members.Any(m => m.SoltetorId == peer))) return;
          // ApplyGroupDelete yields the deleted file's hash or null. That file's transfer entry is
          // dropped before RemoveIfUnused sees the hash.
          var deletedHash = _store.ApplyGroupDelete(del.Group, del.Id, peer);
          if (deletedHash != null) _transfers.Remove(TransferKey(peer, deletedHash));
          RemoveIfUnused(deletedHash);
          Fire(session, new SessionMessage.Ack(del.Id, SessionMessage.AckState.Deleted, Group: del.Group));
          break;
        case SessionMessage.Delete del:
          var peerDeleted = _store.ApplyDelete(del.Id, peer);
          if (peerDeleted != null) _transfers.Remove(TransferKey(peer, peerDeleted));
          RemoveIfUnused(peerDeleted);
          Fire(session, new SessionMessage.Ack(del.Id, SessionMessage.AckState.Deleted));
          break;
        case SessionMessage.Pin pin: ReceivePin(pin, peer); break;
        case SessionMessage.Reaction rx: ReceiveReaction(rx, peer); break;
        case SessionMessage.Edit edit: ReceiveEdit(edit, peer); break;
        case SessionMessage.Buzz buzz: ReceiveBuzz(buzz, peer); break;
        case SessionMessage.Contact: case SessionMessage.Location:
          ReceiveAttachment(message.AsChatContent, session);
          break;
        case SessionMessage.GroupState state:
          if (ChainFromWire(state.Chain) is { } received) ReceiveGroupState(received, session);
          break;
        case SessionMessage.FolderHave have:
          // The peer reported its op count and hash, so the reply sends folder ops. Returning
          // skips Reload.
          SendFolderOps(have.Group, (have.Count, have.Hash), session);
          return;
        case SessionMessage.FolderOps ops:
          ReceiveFolderOps(ops.Group, OpsFromWire(ops.Ops), session);
          break;
        case SessionMessage.FileUnavailable missing:
          // Only the peer currently fetching the file can report it missing. Example: From=B,
          // Tried={A}; B's report leaves Tried={A,B}, From=null, and RequestFolderFile picks
          // again.
          if (!_folderFetches.TryGetValue(missing.Sha256, out var fetch) || fetch.From != peer) return;
          _folderFetches[missing.Sha256] = fetch with { Tried = new ImmutableSet([.. fetch.Tried, peer]), From = null };
          SetTransfer(TransferKey(peer, missing.Sha256), null);
          RequestFolderFile(missing.Sha256);
          return;
        // Offer patterns go from most to least specific: group photo, then other group file, then
        // anything else, including offers with no group.
        case SessionMessage.Offer { File: { IsGroupPhoto: true, G: { } offeredGroup } offered }:
          // A group photo is fetched only if it passes GroupPhotoRule for the chain, and only if
          // the file is neither held nor already being fetched. No message row is inserted for it.
          if (!IsMember(peer, offeredGroup) || !offered.IsValid || !Groups.TryGetValue(offeredGroup, out var offeredChain)
            || !GroupPhotoRule.Accepts(offered, offeredChain)) return;
          if (Content.HasFile(offered.Sha256) || _folderFetches.ContainsKey(offered.Sha256)) return;
          await OfferReceived(offered, session);
          return;
        case SessionMessage.Offer { File: { IsGroupPhoto: false, G: { } offeredGroup } offered }:
          if (!IsMember(peer, offeredGroup) || !offered.IsValid) return;
          // A file message the user already removed is acknowledged as delivered without being
          // stored again.
          if (_store.IsGroupMessageRemoved(offeredGroup, offered.Id, peer)) {
            Fire(session, new SessionMessage.Ack(offered.Id, SessionMessage.AckState.Delivered, Group: offeredGroup));
            return;
          }
          _store.InsertIncomingGroupFile(offered.Id, offered.Ts, offered.Name, offered.Size, offered.Mime,
            offered.Sha256, offeredGroup, peer, offered.Fwd, offered.Voice, offered.Media);
          await OfferReceived(offered, session);
          if (IsLooking(MessageStore.GroupConversation(offeredGroup))) ReadOnArrival(_active!);
          break;
        case SessionMessage.Offer { File: var offered }:
          if (!offered.IsValid) return;
          // Same rule as for group files: a removed message is acked and not re-inserted.
          if (_store.IsRemoved(offered.Id, peer)) {
            Fire(session, new SessionMessage.Ack(offered.Id, SessionMessage.AckState.Delivered));
            return;
          }
          var newFile = _store.InsertIncomingFile(offered.Id, offered.Ts, offered.Name, offered.Size, offered.Mime,
            offered.Sha256, peer, offered.Fwd, offered.Voice, offered.Media);
          ClearFileRing(peer);
          EnsureConversation(session, newFile);
          await OfferReceived(offered, session);
          if (IsLooking(peer.Raw)) ReadOnArrival(peer.Raw);
          break;
        case SessionMessage.Want want:
          // Says which of the wanted files are here and shared with the asker, who then asks for
          // their chunks with a FileRequest.
          Fire(session, new SessionMessage.Puts(want.Sha256s,
            [.. want.Sha256s.Where(sha => Content.HasFile(sha) && SharedFileSize(sha, peer) is not null)]));
          return;
        case SessionMessage.FileRequest req:
          Trace($"FILE_REQ in {Short(req.Sha256)} from chunk {req.FromChunk}");
          // TryAdd keeps the first request's time, so a resume from a later chunk does not restart
          // the timing logged on FileDone.
          _sendStarted.TryAdd(req.Sha256, Rules.NowMs());
          StartSending(req.Sha256, req.FromChunk, session);
          return;
        case SessionMessage.FileChunk chunk:
          await ChunkReceived(chunk, session);
          return;
        case SessionMessage.FileDone doneMsg:
          Trace($"FILE_DONE in {Short(doneMsg.Sha256)}");
          // Example: requested at 10000 ms, done at 12500 ms, which logs "2.5 s".
          if (_sendStarted.Remove(doneMsg.Sha256, out var t0)) CoreLog.I(Tag, $"Sent {Short(doneMsg.Sha256)} in {(Rules.NowMs() - t0) / 1000.0:0.0} s ({session.Path.ToString().ToLowerInvariant()})");
          _store.MarkOutgoingFileDelivered(doneMsg.Sha256, peer);
          // The send stream for this peer and file is removed and its Item2 cancelled, then the
          // transfer entry is dropped.
          if (_sendStreams.Remove(TransferKey(peer, doneMsg.Sha256), out var sendStream)) sendStream.Item2.Cancel();
          _transfers.Remove(TransferKey(peer, doneMsg.Sha256));
          break;
        case SessionMessage.Profile profile:
          // The session is tied to the peer's device id, and CloseInternetReplaced receives that
          // id.
          if (profile.Device != null) {
            _peerDeviceOf[session] = profile.Device.Id;
            CloseInternetReplaced(session, profile.Device.Id);
          }
          _knownNames[peer] = profile.Name;
          // The new name is always remembered, but only an existing conversation is updated; a
          // Profile never creates one.
          if (_store.Conversation(peer) != null) _store.UpsertConversation(peer, profile.Name, session.RemotePublicKey, false);
          break;
        case SessionMessage.Push push:
          if (push.Token.IsValid) _store.SavePeerPushToken(push.Token.P, push.Token.T, push.Token.Env, peer);
          break;
        case SessionMessage.Info info:
          var carried = info.Details;
          _store.SaveContactInfo(carried.Designation, carried.Profession, carried.Company, carried.About, carried.Phone, carried.Photo, peer);
          // The photo is requested only when its hash is not held locally.
          if (carried.Photo is { } pictureHash && !Content.HasFile(pictureHash)) Fire(session, new SessionMessage.PhotoRequest(pictureHash));
          break;
        case SessionMessage.PhotoRequest pictureRequest:
          // Only the user's own current profile photo is served, and only when its file is
          // present.
          if (pictureRequest.Sha256 != _profileInfo.Photo || Content.File(pictureRequest.Sha256) is not { } picturePath) return;
          Fire(session, new SessionMessage.Photo(pictureRequest.Sha256, await File.ReadAllBytesAsync(picturePath)));
          return;
        case SessionMessage.Photo picture:
          // The picture is stored only when its hash equals the sixth item of the saved
          // contact-info row, the slot Photo takes in SaveContactInfo's arguments.
          if (_store.ContactInfoRow(peer)?.Item6 != picture.Sha256) return;
          Content.Store(picture.Data);
          break;
        case SessionMessage.ChatRequest or SessionMessage.ChatAccept or SessionMessage.ChatDecline:
          HandleChatRequest(message, peer, session.RemotePublicKey);
          break;
        case SessionMessage.Call { Signal: var signal }:
          // The callback sends the end signal back as a Call on this same session.
          ReceiveCall(signal, peer, end => Fire(session, new SessionMessage.Call(end)));
          break;
        case SessionMessage.Typing:
          // Typing is shown only for an existing conversation. Returning skips Reload.
          if (_store.Conversation(peer) != null) ShowTyping(peer);
          return;
        default:
          return;
      }
    } catch (Exception e) { CoreLog.E(Tag, "Couldn't handle message", e); }
    // Runs after every case that breaks, and after an exception caught in the switch.
    Reload();
  }
}
