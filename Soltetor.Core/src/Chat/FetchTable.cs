using System.Collections;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using Soltetor.Core.Identity;

namespace Soltetor.Core.Chat;

/// <summary>
/// A file being fetched from the members of group <paramref name="G"/>: who added it, who was
/// tried already, who is sending it now (From), and who is being connected to next (Trying, since
/// TryingSince). Chat marks a group chat file or photo rather than a folder file.
/// </summary>
public sealed record FetchState(string G, SoltetorId? Author, ImmutableSet Tried, SoltetorId? From, bool Chat,
    SoltetorId? Trying, long? TryingSince);

/// <summary>A set of ids that never changes; <see cref="With"/> gives a new one.</summary>
public sealed class ImmutableSet : IEnumerable<SoltetorId>
{
    readonly ImmutableHashSet<SoltetorId> _ids;

    public ImmutableSet() : this([]) { }

    public ImmutableSet(IEnumerable<SoltetorId> ids) => _ids = ids.ToImmutableHashSet();

    public ImmutableSet With(SoltetorId id) => new(_ids.Add(id));

    public IEnumerator<SoltetorId> GetEnumerator() => _ids.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// The fetches under way, by hash. It is changed on the loop only; every change publishes a new
/// copy as <see cref="Snapshot"/>, which is safe to read from any thread.
/// </summary>
public sealed class FetchTable : IEnumerable<KeyValuePair<string, FetchState>>
{
    readonly Dictionary<string, FetchState> _fetches = [];

    public IReadOnlyDictionary<string, FetchState> Snapshot { get; private set; } = new Dictionary<string, FetchState>();

    public FetchState this[string sha256]
    {
        get => _fetches[sha256];
        set { _fetches[sha256] = value; Publish(); }
    }

    public IEnumerable<FetchState> Values => _fetches.Values;

    public bool ContainsKey(string sha256) => _fetches.ContainsKey(sha256);

    public bool TryGetValue(string sha256, [MaybeNullWhen(false)] out FetchState fetch) =>
        _fetches.TryGetValue(sha256, out fetch);

    public bool Remove(string sha256) => Remove(sha256, out _);

    public bool Remove(string sha256, [MaybeNullWhen(false)] out FetchState fetch)
    {
        if (!_fetches.Remove(sha256, out fetch)) return false;
        Publish();
        return true;
    }

    public IEnumerator<KeyValuePair<string, FetchState>> GetEnumerator() => _fetches.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    void Publish() => Snapshot = new Dictionary<string, FetchState>(_fetches);
}
