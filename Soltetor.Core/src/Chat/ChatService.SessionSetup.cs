/*
 * Once a secure session is up, sends the local profile and starts folder downloads, then, for a
 * peer device, replays what was held back: profile info, shared group chains, folder summaries,
 * queued messages, a pending control message, owed pins and changes, and file resumes.
 */
#nullable enable

using Soltetor.Core.Group;
using Soltetor.Core.Identity;
using Soltetor.Core.Session;

namespace Soltetor.Core.Chat;

public sealed partial class ChatService : IDisposable {
    // Runs once a session is up: own profile first, then (for a friend's device) everything that
    // was held back while the peer was unreachable.
    private async Task RunSessionSetup(SecureSession session, SoltetorId peer, bool isOwn, List<GroupChain> shared, List<(string Folder, (int Count, string Hash) Have)> haves) {
        try {
            await session.SendAsync(new SessionMessage.Profile(_displayName, _device));
            DownloadAllFolderFiles();
            // Sessions with the user's own devices stop here.
            if (isOwn) {
                return;
            }
            RetryUnavailableWith(peer);
            await session.SendAsync(new SessionMessage.Info(_profileInfo));
            foreach (GroupChain chain in shared) {
                await session.SendAsync(new SessionMessage.GroupState(ChainToWire(chain)));
            }
            // Cleared only after every shared chain went out; a failed send throws first, so the
            // state stays owed.
            _groupStateOwed.Remove(peer);
            foreach ((string folder, (int count, string hash)) in haves) {
                await session.SendAsync(new SessionMessage.FolderHave(folder, count, hash));
            }
            RetryFolderFetches();
            await Flush(session);
            // At most one pending control message is kept per peer; a sent accept also settles the
            // owed accept.
            if (_pendingControl.Remove(peer, out SessionMessage? control)) {
                await session.SendAsync(control);
                if (control is SessionMessage.ChatAccept) {
                    _owedAccepts.Remove(peer);
                }
            }
            // ToList snapshots the matches, so removing entries inside the loop does not alter the
            // enumerated collection.
            foreach (((SoltetorId, string, string) key, SessionMessage.Pin pin) in _owedPins.Where(p => p.Key.Item1 == peer).ToList()) {
                await session.SendAsync(pin);
                _owedPins.Remove(key);
            }
            foreach (((SoltetorId, string) key, SessionMessage change) in _owedChanges.Where(p => p.Key.Item1 == peer).ToList()) {
                await session.SendAsync(change);
                // A newer change queued while this one was in flight stays owed.
                if (_owedChanges.TryGetValue(key, out SessionMessage? current) && current == change) {
                    _owedChanges.Remove(key);
                }
            }
            await ResumeIncomingFiles(session);
        } catch (Exception exception) {
            CoreLog.W(Tag, $"Session setup with {peer.Raw} failed: {exception.Message}");
        }
    }
}
