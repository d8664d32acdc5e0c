using Soltetor.Core.Group;

namespace Soltetor.Core.Chat;

/// <summary>A shared folder or group as the folder list shows it.</summary>
public sealed record SharedFolder(string G, string Name, bool IsFolderShare, int MemberCount, int FileCount,
    long? LastActivity);

/// <summary>
/// How many files of each shared folder were seen on this device, kept through the given load and
/// save (the "folderSeen" setting).
/// </summary>
public sealed class FolderSeen
{
    readonly Dictionary<string, int> _seen;
    readonly Action<Dictionary<string, int>> _save;

    public FolderSeen(Func<Dictionary<string, int>?> load, Action<Dictionary<string, int>> save)
    {
        _seen = load() ?? [];
        _save = save;
    }

    public bool IsEmpty => _seen.Count == 0;

    /// <summary>Takes every count as seen; used for the first count there is.</summary>
    public void Seed(Dictionary<string, int> counts)
    {
        if (counts.Count == 0) return;
        foreach (var (g, count) in counts) _seen[g] = count;
        _save(new(_seen));
    }

    public void MarkSeen(string g, int count)
    {
        if (_seen.TryGetValue(g, out var seen) && seen == count) return;
        _seen[g] = count;
        _save(new(_seen));
    }

    /// <summary>A folder never seen here counts all its files.</summary>
    public int Unseen(string g, int count) => Math.Max(0, count - _seen.GetValueOrDefault(g));
}

/// <summary>The counts behind the badges and the arrival notices.</summary>
public static class Unseen
{
    /// <summary>A conversation with new unread messages since the last count.</summary>
    public sealed record Arrival(string Conversation, string Name, string Text, bool IsRequest);

    public static int Chats(IReadOnlyList<ConversationSummary> conversations, IReadOnlyList<ConversationSummary> requests) =>
        ChatFilter.UnreadChats(conversations, requests.Count);

    /// <summary>Files others added to a folder, moves left out. It only grows, so a seen count can be
    /// taken off it.</summary>
    public static int AddedFiles(List<FolderOp> ops, string myRawId) =>
        ops.Count(o => o.Op == FolderOp.OpAdd && o.By != myRawId && !Folder.IsMove(o, ops));

    public static Dictionary<string, int> Counts(List<ConversationSummary> all) =>
        all.DistinctBy(c => c.PeerId).ToDictionary(c => c.PeerId, c => c.UnreadCount);

    /// <summary>The conversations whose unread count grew since <paramref name="before"/>, with the
    /// last message as the text; in a group it is prefixed with its sender.</summary>
    public static IEnumerable<Arrival> Arrivals(Dictionary<string, int> before, List<ConversationSummary> all) =>
        all.Where(c => c.UnreadCount > before.GetValueOrDefault(c.PeerId) && !c.LastIsMine)
            .Select(c => new Arrival(c.PeerId, c.Name,
                (c.IsGroup && c.LastSenderName is { } sender ? sender + ": " : "") + (c.LastFilePreview ?? c.LastText),
                c.IsRequest));
}
