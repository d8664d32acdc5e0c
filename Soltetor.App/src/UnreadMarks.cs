namespace Soltetor.App;

/// <summary>The chats the user marked unread by hand, kept through <paramref name="save"/> on every change.</summary>
public sealed class UnreadMarks(Func<List<string>?> load, Action<List<string>> save)
{
    private readonly HashSet<string> _marked = [.. load() ?? []];

    public IReadOnlySet<string> Marked => _marked;

    public bool IsMarked(string conversation) => _marked.Contains(conversation);

    public void Mark(string conversation)
    {
        if (_marked.Add(conversation)) save([.. _marked]);
    }

    /// <summary>Takes the mark off; true when there was one.</summary>
    public bool Clear(string conversation)
    {
        if (!_marked.Remove(conversation)) return false;
        save([.. _marked]);
        return true;
    }
}
