namespace Soltetor.Core.Chat;

/// <summary>
/// Which chats the conversation list shows. The selection is display state, not storage.
/// </summary>
/// <remarks>
/// Each kind names what it shows, so adding one is a new branch rather than another reuse of the
/// archived flag.
/// </remarks>
public static class ChatFilter
{
    /// <summary>The settings key the chosen filter is remembered under.</summary>
    public const string SettingsKey = "chatFilter";

    /// <summary>
    /// The chip kinds; their order here matches the chip list below.
    /// </summary>
    public enum Kind
    {
        All,
        Unread,
        Groups,
        Archived,
    }

    /// <summary>Every kind, in the order the chips are offered.</summary>
    public static readonly IReadOnlyList<Kind> All =
    [
        Kind.All,
        Kind.Unread,
        Kind.Groups,
        Kind.Archived,
    ];

    /// <summary>
    /// The saved string for a kind, read back by Parse; the two must stay in step or a saved choice
    /// reverts to All.
    /// </summary>
    public static string Wire(Kind kind) => kind switch
    {
        Kind.Unread => "unread",
        Kind.Groups => "groups",
        Kind.Archived => "archived",
        _ => "all",
    };

    /// <summary>What a remembered value reads back as, falling back to All for anything unknown.</summary>
    public static Kind Parse(string? saved) => saved switch
    {
        "unread" => Kind.Unread,
        "groups" => Kind.Groups,
        "archived" => Kind.Archived,
        _ => Kind.All,
    };

    /// <summary>
    /// The plain chip title, without a count.
    /// </summary>
    public static string Title(Kind kind) => kind switch
    {
        Kind.Unread => "Unread",
        Kind.Groups => "Groups",
        Kind.Archived => "Archived",
        _ => "All",
    };

    /// <summary>The chip label, which for Unread carries the count when there is one.</summary>
    public static string ChipTitle(Kind kind, int unread) =>
        kind == Kind.Unread && unread > 0 ? $"Unread {unread}" : Title(kind);

    /// <summary>
    /// What an empty list for this kind means, or null for All.
    /// </summary>
    /// <remarks>
    /// An empty filtered list is a different state from an empty data source, so each kind gets its
    /// own words.
    /// </remarks>
    public static string? EmptyState(Kind kind) => kind switch
    {
        Kind.Unread => "No unread chats",
        Kind.Groups => "No groups yet",
        Kind.Archived => "No archived chats",
        _ => null,
    };

    /// <summary>Whether a conversation shows under a kind, by its own flags.</summary>
    public static bool Matches(Kind kind, bool isGroup, bool isArchived, int unreadCount) => kind switch
    {
        Kind.Unread => !isArchived && unreadCount > 0,
        Kind.Groups => isGroup && !isArchived,
        Kind.Archived => isArchived,
        _ => !isArchived,
    };

    /// <summary>Whether a summary shows under a kind. Requests never match a real chat kind.</summary>
    public static bool Matches(Kind kind, ConversationSummary c) =>
        !c.IsRequest && Matches(kind, c.IsGroup, c.IsArchived, c.UnreadCount);

    /// <summary>
    /// Whether a summary shows under a kind once its manual unread mark is counted. The mark is
    /// local display state, so the old overload keeps answering for callers that have none.
    /// </summary>
    public static bool Matches(Kind kind, ConversationSummary c, IReadOnlySet<string> markedUnread) =>
        !c.IsRequest && Matches(kind, c.IsGroup, c.IsArchived, UnreadMark.BadgeCount(c.UnreadCount, markedUnread.Contains(c.PeerId)));

    /// <summary>The subset a kind shows, in the order the list already has.</summary>
    public static List<ConversationSummary> Apply(Kind kind, IEnumerable<ConversationSummary> conversations) =>
        [.. conversations.Where(c => Matches(kind, c))];

    /// <summary>The subset a kind shows once manual unread marks are counted.</summary>
    public static List<ConversationSummary> Apply(Kind kind, IEnumerable<ConversationSummary> conversations, IReadOnlySet<string> markedUnread) =>
        [.. conversations.Where(c => Matches(kind, c, markedUnread))];

    /// <summary>The Unread chip's number: unread chats plus requests waiting for an answer.</summary>
    public static int UnreadChats(IEnumerable<ConversationSummary> conversations, int pendingRequests) =>
        conversations.Count(c => !c.IsRequest && !c.IsArchived && c.UnreadCount > 0) + pendingRequests;

    /// <summary>The Unread chip's number with manual unread marks counted the way the badges count them.</summary>
    public static int UnreadChats(IEnumerable<ConversationSummary> conversations, int pendingRequests, IReadOnlySet<string> markedUnread) =>
        conversations.Count(c => !c.IsRequest && !c.IsArchived && UnreadMark.IsUnread(c.UnreadCount, markedUnread.Contains(c.PeerId))) + pendingRequests;

    /// <summary>Requests show above the threads under All and Unread, and under no other kind.</summary>
    public static bool ShowsRequests(Kind kind) => kind is Kind.All or Kind.Unread;

    /// <summary>The single Archived row shows under All only, since Archived is itself a filter.</summary>
    public static bool ShowsArchivedRow(Kind kind) => kind == Kind.All;
}
