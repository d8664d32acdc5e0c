/*
 * Holds the chat service's shared state, its public snapshots, the hooks an app can replace, and
 * its setup and lookup entry points. Property setters and Configure queue their work on the event
 * loop, so the private fields change only there, while getters return the published collections
 * directly. The constructor opens the message store, content store, settings and backup, then
 * queues Reload. The first Configure call sets the identity, reloads and starts the inbox; later
 * calls only update the profile and send it to contacts when it changed. Target resolves typed
 * input locally first and asks the directory only off the loop.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json;
using Soltetor.Core.Calls;
using Soltetor.Core.Group;
using Soltetor.Core.Identity;
using Soltetor.Core.Internet;
using Soltetor.Core.Session;
using Tx = System.Threading.Tasks;

namespace Soltetor.Core.Chat;

/// <summary>
/// One chat service for every app.
///
/// All state is mutated on the event loop.
/// </summary>
public sealed partial class ChatService : IDisposable
{
    /// <summary>
    /// Starts empty and all-null; Configure compares new values against these with != to decide
    /// whether contacts need the profile again.
    /// </summary>
    string _displayName = "";
    ProfileInfo _profileInfo = new(null, null, null, null, null, null, null);

    /// <summary>
    /// A peer maps to a list, so more than one session with the same person can be kept at once.
    /// </summary>
    readonly Dictionary<SoltetorId, List<SecureSession>> _sessions = [];
    readonly HashSet<SecureSession> _registered = [];
    readonly HashSet<SoltetorId> _connecting = [];
    Dictionary<SoltetorId, string> _nearbyNames = [];
    readonly Dictionary<SoltetorId, string> _knownNames = [];
    readonly Dictionary<string, (SecureSession session, CancellationTokenSource cancel)> _sendStreams = [];
    readonly Dictionary<SoltetorId, CancellationTokenSource> _reconnects = [];
    /// <summary>
    /// Every revision worth showing — the event never carries what changed, so each
    /// observer decides for itself what's worth a redraw.
    /// </summary>
    public int Revision { get; private set; }

    readonly HashSet<string> _retriedFiles = [];
    readonly Dictionary<string, long> _incomingSizes = [];
    readonly HashSet<SoltetorId> _groupStateOwed = [];
    readonly HashSet<SoltetorId> _foldersChecked = [];
    private readonly Dictionary<string, SoltetorId> _chunkSources = [];
    readonly Dictionary<string, float> _transfers = [];
    private readonly FetchTable _folderFetches = new();
    readonly Dictionary<SecureSession, string> _ownDeviceOf = [];
    readonly Dictionary<SecureSession, string> _peerDeviceOf = [];
    Tx.Task _sending = Tx.Task.CompletedTask;
    readonly Dictionary<string, Tx.Task<LinkPreview?>> _previews = [];
    readonly Dictionary<(SoltetorId, string, string), SessionMessage.Pin> _owedPins = [];
    public ContentStore Content { get; }
    public BackupManager Backup { get; }

    public event Action? Changed;
    public event Action<ChatTarget>? RequestAccepted;
    public event Action<Alert>? Notify;
    public event Action<DeviceInfo>? OwnDeviceSeen;

    /// <summary>
    /// The getter reads the field without going through the loop; only the setter is queued.
    /// </summary>
    public string? ActiveConversation {
        get => _active;
        set => _loop.Run(() => {
            // Runs only when the value really changes, so the previous conversation (possibly
            // null) is left before the new one replaces it.
            if (_active != value) ChatLeft(_active);
            _active = value;
            // Marks read only while the app is in front; a conversation opened in the background
            // is marked later when IsInFront turns true.
            if (value != null && _inFront) MarkRead(value);
        });
    }

    /// <summary>
    /// Unlike ActiveConversation there is no leave step, so switching folders only updates the
    /// field and marks the new one seen when in front.
    /// </summary>
    public string? ActiveFolder {
        get => _activeFolder;
        set => _loop.Run(() => {
            _activeFolder = value;
            if (value != null && _inFront) MarkFolderSeen(value);
        });
    }

    public bool IsInFront {
        get => _inFront;
        set => _loop.Run(() => {
            // Returning early on an unchanged value keeps ChatLeft and MarkRead from firing twice
            // for one state.
            if (_inFront == value) return;
            _inFront = value;
            if (!value) {
                // Going to the background leaves the chat but keeps _active, so coming back to
                // front marks that same conversation read again.
                ChatLeft(_active);
                return;
            }
            if (_active != null) MarkRead(_active);
            if (_activeFolder != null) MarkFolderSeen(_activeFolder);
        });
    }

    /// <summary>
    /// Counts come from the published lists, so they reflect the last snapshot rather than live
    /// store contents.
    /// </summary>
    public int UnseenChats => Unseen.Chats(Conversations, Requests);
    /// <summary>
    /// Counts folders, not items: {a: 3, b: 0, c: 1} gives 2.
    /// </summary>
    public int UnseenFolderCount => UnseenFolders.Values.Count(n => n > 0);
    /// <summary>
    /// With 2 unseen chats and folders {a: 3, b: 0}, the badge is 2 + 1 = 3.
    /// </summary>
    public int Badge => UnseenChats + UnseenFolderCount;
    /// <summary>
    /// Stays null until the first Configure call sets the identity.
    /// </summary>
    public SoltetorId? MyId => _identity?.Id;

    readonly Dictionary<SoltetorId, long> _buzzSent = [];
    readonly Dictionary<SoltetorId, long> _buzzAccepted = [];
    readonly Dictionary<(SoltetorId, string), SessionMessage> _owedChanges = [];

    public IReadOnlyList<ConversationSummary> Conversations { get; private set; } = [];
    public IReadOnlyList<ConversationSummary> Requests { get; private set; } = [];
    public IReadOnlyList<ConversationSummary> Archived { get; private set; } = [];
    public IReadOnlyList<ConversationSummary> SentRequests { get; private set; } = [];
    public IReadOnlyList<ConversationSummary> HiddenRequests { get; private set; } = [];
    public IReadOnlyList<SharedFolder> SharedFolders { get; private set; } = [];
    public IReadOnlyDictionary<string, GroupChain> Groups { get; private set; } = new Dictionary<string, GroupChain>();
    public IReadOnlySet<SoltetorId> ConnectedPeers { get; private set; } = new HashSet<SoltetorId>();
    public IReadOnlySet<SoltetorId> InternetPeers { get; private set; } = new HashSet<SoltetorId>();
    public IReadOnlyDictionary<string, string> ContactPhotos { get; private set; }
        = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, float> Transfers { get; private set; }
        = new Dictionary<string, float>();
    public IReadOnlySet<string> UnavailableFiles { get; private set; }
        = new HashSet<string>();
    bool _inFront = true;
    public IReadOnlyDictionary<string, int> UnseenFolders { get; private set; }
        = new Dictionary<string, int>();

    /// <summary>Where the service looks to see whether a peer is on the local network</summary>
    public Func<SoltetorId, IPEndPoint?> AddressLookup { get; set; } = _ => null;
    /// <summary>
    /// Same default as AddressLookup, returning null until replaced, but keyed by a device string
    /// rather than a peer id.
    /// </summary>
    public Func<string, IPEndPoint?> OwnDeviceAddressLookup { get; set; } = _ => null;

    /// <summary>Where the service finds out whether a person is blocked</summary>
    public Func<SoltetorId, bool> IsBlocked { get; set; } = _ => false;
    /// <summary>Where the service asks to block a person</summary>
    public Action<SoltetorId, string?> Block { get; set; } = (_, _) => { };
    /// <summary>Where the service asks to take a block away</summary>
    public Action<SoltetorId> Unblock { get; set; } = _ => { };

    /// <summary>
    /// Default takes every interface that is up and not loopback and gathers all its unicast
    /// addresses, IPv4 and IPv6 alike.
    /// </summary>
    public Func<List<IPAddress>> LocalAddresses { get; set; } = () => {
        try {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(a => a.Address))
                .ToList();
        } catch {
            return [];
        }
    };

    readonly List<OutgoingDrop> _outgoingDrops = [];
    readonly List<IncomingDrop> _incomingDrops = [];
    readonly Dictionary<string, (SecureSession session, CancellationTokenSource cancel)> _dropStreams = [];
    public IReadOnlyList<DropView> Drops { get; private set; } = [];
    /// <summary>
    /// Defaults to a "Soltetor" folder under the user's Downloads folder.
    /// </summary>
    public string DropFolder { get; set; } = Path.Combine(KnownFolders.Downloads, "Soltetor");
    /// <summary>
    /// The SOLTETOR_SERVER environment variable, when set, replaces the built-in address; either
    /// one is passed through Inbox.Base.
    /// </summary>
    public Uri Server { get; set; }
        = Internet.Inbox.Base(Environment.GetEnvironmentVariable("SOLTETOR_SERVER") ?? "https://doorbell.example");

    public IReadOnlySet<SoltetorId> Online { get; private set; } = new HashSet<SoltetorId>();
    public IReadOnlySet<SoltetorId> OpenApps { get; private set; } = new HashSet<SoltetorId>();
    public IReadOnlyDictionary<SoltetorId, long> TypingUntil { get; private set; } = new Dictionary<SoltetorId, long>();
    public IReadOnlySet<SoltetorId> InternetConnecting { get; private set; } = new HashSet<SoltetorId>();

    readonly Dictionary<string, (long at, bool confirmed)> _farSent = [];
    Tx.Task _farQueue = Tx.Task.CompletedTask;
    readonly Dictionary<string, (SoltetorId peer, SessionMessage body)> _owedReceipts = [];
    readonly HashSet<SoltetorId> _owedAccepts = [];
    readonly HashSet<SoltetorId> _introduced = [];
    readonly Dictionary<SoltetorId, long> _keyLookups = [];
    readonly Dictionary<SoltetorId, string> _farRefused = [];
    readonly Dictionary<SoltetorId, long> _typingSentAt = [];
    readonly HashSet<string> _groupsSentFar = [];
    readonly HashSet<string> _updateNoted = [];

    /// <summary>
    /// Whether a dropped file is brought in its folder when it arrives — the setting
    /// behind every app's "download shared files" switch.
    /// </summary>
    public bool AutoDownloadFolders { get; set; } = true;
    /// <summary>
    /// When a chunk last moved, for files still coming in — so a long stall is told
    /// apart from a slow connection.
    /// </summary>
    readonly Dictionary<string, long> _lastChunkAt = [];
    readonly Dictionary<string, FetchState> _unavailable = [];
    /// <summary>
    /// When each unavailable file was last tried again — so a poll that finds the peer
    /// back on their own route doesn't ask again within the cooldown.
    /// </summary>
    readonly Dictionary<string, long> _unavailableRetriedAt = [];
    HashSet<string> _left = [];
    readonly HashSet<SoltetorId> _gone = [];
    readonly Dictionary<SoltetorId, long> _heardFrom = [];

    public IReadOnlyDictionary<SoltetorId, long> FileRings { get; private set; } = new Dictionary<SoltetorId, long>();
    readonly Dictionary<string, long> _fileRingsShown = [];
    readonly HashSet<string> _ringsQueued = [];
    readonly HashSet<string> _ringsCancelled = [];

    readonly CallQueue _callQueue = new();
    readonly Dictionary<string, long> _callEnds = [];
    readonly Dictionary<string, long> _callsShown = [];
    readonly Dictionary<string, (SoltetorId Peer, CallSignal.Offer Offer, Action<CallSignal.End> Answer)>
        _ringing = [];

    string _visitTrigger = "open";
    readonly List<long> _visitTimes = [];
    readonly Dictionary<SoltetorId, SessionMessage> _pendingControl = [];
    readonly Dictionary<string, long> _receiveStarted = [];
    readonly Dictionary<string, long> _sendStarted = [];
    readonly Dictionary<string, long> _chatLeftAt = [];
    readonly Dictionary<string, SecureSession> _askedOn = [];
    readonly Dictionary<string, long> _askedAt = [];

    /// <summary>
    /// Paths are fixed under dataDir: messages in databases/messages.sqlite and content under
    /// files/Files.
    /// </summary>
    public ChatService(string dataDir, DeviceInfo device, EventLoop loop) {
        _dataDir = dataDir;
        _device = device;
        _loop = loop;
        var files = Path.Combine(dataDir, "files");
        _store = new MessageStore(Path.Combine(dataDir, "databases", "messages.sqlite"));
        Content = new ContentStore(Path.Combine(files, "Files"));
        // Settings must open before FolderSeen and BackupManager, both of which use it.
        _settings = Settings.Open(dataDir);
        // FolderSeen gets a getter and setter over the "folderSeen" settings key rather than a
        // loaded copy, so it reads and writes through settings.
        _folderSeen = new FolderSeen(
            () => _settings.Get<Dictionary<string, int>>("folderSeen", null),
            d => _settings.Set("folderSeen", d));
        Backup = new BackupManager(dataDir, _settings);
        // Link previews are on unless the stored "linkPreviews" setting says otherwise.
        LinkPreviewsEnabled = _settings.Get<bool>("linkPreviews", true);
        // Reload is queued, not run inline, so it runs on the loop, before any identity is
        // configured.
        _loop.Run(Reload);
    }

    public void Dispose() {
        // Stop is queued on the loop and waited for up to three seconds; the store is disposed
        // after the wait returns, whether or not Stop has finished.
        _loop.Invoke(Stop).Wait(TimeSpan.FromSeconds(3));
        _store.Dispose();
    }

    public void Configure(Identity.Identity identity, string displayName, ProfileInfo info) {
        _loop.Run(() => {
            // Only true once an identity already exists, so the first Configure never broadcasts a
            // profile.
            var profileChanged = _identity != null && (displayName != _displayName || info != _profileInfo);
            _displayName = displayName;
            _profileInfo = info;
            if (profileChanged) SendProfileToContacts();
            // After the first call the identity argument is ignored; a later call updates only
            // name and profile.
            if (_identity != null) return;
            _identity = identity;
            Reload();
            StartInbox();
        });
    }

    public async Tx.Task<ChatTarget> Target(string input) {
        // The local part runs on the loop and returns either a ready target or a bare id that
        // still needs the directory.
        var (known, unknown) = await _loop.Invoke<(ChatTarget?, SoltetorId?)>(() => {
            var text = input.Trim();
            var me = _identity?.Id;
            var card = ContactCard.Parse(text);
            // A contact card is tried before a plain id and is learned from directly, with no
            // store or directory check.
            if (card != null) {
                if (card.Id == me) throw new StartChatException(StartChatError.OwnId);
                Learn(card);
                return (ChatTarget.Person(card.Id, card.DisplayName, card.PublicKey), null);
            }
            if (SoltetorId.Parse(text) is not { } id) throw new StartChatException(StartChatError.Invalid);
            if (id == me) throw new StartChatException(StartChatError.OwnId);
            // A stored conversation supplies both name and key; otherwise a known key is used with
            // the learned name, or the id's display form.
            var conversation = _store.Conversation(id);
            if (conversation != null) return (ChatTarget.Person(id, conversation.Name, conversation.PublicKey), null);
            var key = KnownKey(id);
            if (key != null) return (ChatTarget.Person(id, _knownNames.GetValueOrDefault(id) ?? id.Display, key), null);
            return (null, id);
        });
        if (known != null) return known;
        var peer = unknown!.Value;
        // The directory is copied into a local before awaiting, so the lookup uses one instance
        // even if the field changes meanwhile.
        var directory = _directory;
        if (directory == null) throw new StartChatException(StartChatError.NotFound);
        SoltetorDirectory.Found? found;
        try {
            // Awaited outside the loop, so a slow lookup doesn't hold up other work queued on the
            // loop.
            found = await directory.LookupAsync(peer);
        } catch (SoltetorDirectory.UnreachableException) {
            throw new StartChatException(StartChatError.Unreachable);
        }
        if (found == null) throw new StartChatException(StartChatError.NotFound);
        // Back on the loop, the found agreement key is stored through Try with the label "save
        // key", and a person target is built from the found public key.
        return await _loop.Invoke(() => {
            Try(() => _store.SavePeerAgreementKey(found.AgreementKey, peer), "save key");
            return ChatTarget.Person(peer, _knownNames.GetValueOrDefault(peer) ?? peer.Display, found.PublicKey);
        });
    }

    public IReadOnlyList<StoredMessage> Messages(ChatTarget target) {
        // Reads every message and lets store errors reach the caller, unlike the paged overload.
        return _store.Messages(target.Conversation);
    }

    public (IReadOnlyList<StoredMessage> messages, bool more) Messages(ChatTarget target, int limit) {
        // Errors are logged and turned into an empty page with more = false, so a caller stops
        // paging rather than failing.
        try {
            var (messages, more) = _store.Messages(target.Conversation, limit);
            return (messages, more);
        } catch (Exception e) {
            CoreLog.E(Tag, "Couldn't read messages", e);
            return (Array.Empty<StoredMessage>(), false);
        }
    }

    /// <summary>
    /// A peer whose Raw is "p1" and a hash "ab12" give "p1/ab12"; the same file to two peers has
    /// two keys.
    /// </summary>
    public static string TransferKey(SoltetorId peer, string sha256) {
        return peer.Raw + "/" + sha256;
    }

    public float? Progress(StoredMessage message) {
        var sha = message.File?.Sha256;
        if (sha == null) return null;
        // Reads the snapshot once so every lookup below sees the same dictionary.
        var transfers = Transfers;
        var group = MessageStore.GroupIdOf(message.PeerId);
        if (group != null) {
            if (!message.IsOutgoing) {
                // An incoming group file is keyed by its author, so it yields null if the author
                // is missing or doesn't parse.
                return message.Author is { } author
                    && SoltetorId.Parse(author) is { } from
                    && transfers.TryGetValue(TransferKey(from, sha), out var received)
                    ? received : null;
            }
            // For an outgoing group file, recipients with no transfer entry are skipped, and the
            // slowest remaining one is reported: entries 0.4 and 0.9 give 0.4, and no entries give
            // null.
            var each = GroupRecipients(group)
                .Select(m => transfers.TryGetValue(TransferKey(m, sha), out var sent) ? sent : (float?)null)
                .Where(v => v.HasValue)
                .ToList();
            return each.Count != 0 ? each.Min() : null;
        }
        return SoltetorId.Parse(message.PeerId) is { } peer
            && transfers.TryGetValue(TransferKey(peer, sha), out var progress)
            ? progress : null;
    }

    public bool CanSend(ChatTarget target) {
        var group = target.GroupId;
        // A target with neither group nor peer id is allowed; a peer target is refused only once
        // that peer has left.
        if (group == null) return target.PeerId is not { } peer || !HasLeft(peer);
        var identity = _identity;
        // Sending to a group needs a configured identity, a known chain, membership in its latest
        // state and a chain that has not ended.
        return identity != null
            && Groups.TryGetValue(group, out var chain)
            && chain.Latest.Member(identity.Id) != null
            && !chain.IsEnded;
    }

    void ReceiveReaction(SessionMessage.Reaction m, SoltetorId peer) {
        string conversation;
        if (m.Group is { } group) {
            // Group reactions pass through the group's reaction rules; a direct reaction is
            // dropped unless a conversation with that peer already exists.
            if (!AcceptsGroup(GroupRules.Kind.Reaction, group, peer)) return;
            conversation = MessageStore.GroupConversation(group);
        } else {
            if (_store.Conversation(peer) == null) return;
            conversation = peer.Raw;
        }
        // The sender's raw id is stored as the reactor, so each peer has its own reaction on a
        // message.
        _store.SetReaction(m.Emoji, m.Id, conversation, peer.Raw, m.Ts);
    }

    void ReceiveEdit(SessionMessage.Edit m, SoltetorId peer) {
        if (m.Group is { } group) {
            if (!AcceptsGroup(GroupRules.Kind.Edit, group, peer)) return;
            // In a group the sender's raw id is passed as the author; the direct case below passes
            // null and uses the peer's raw id as the conversation.
            _store.ApplyEdit(m.Id, MessageStore.GroupConversation(group), false, peer.Raw, m.Body, m.Ts);
            return;
        }
        _store.ApplyEdit(m.Id, peer.Raw, false, null, m.Body, m.Ts);
    }
}
