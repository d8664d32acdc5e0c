namespace Soltetor.Core.Chat;

/// <summary>Files read lately, kept in memory for a while, so sending one again does not read the
/// drive again.</summary>
public static class Sets
{
    public sealed record Kept(byte[] Bytes, long At);

    // Up to 100 MB in all, each file for two minutes after it was read.
    const long MaxBytes = 100_000_000;
    const long KeepMs = 120_000;
    static readonly object Gate = new();
    static readonly Dictionary<string, Kept> _kept = [];

    /// <summary>The files still kept, by path.</summary>
    public static IReadOnlyDictionary<string, Kept> Lingered
    {
        get { lock (Gate) { Prune(); return new Dictionary<string, Kept>(_kept); } }
    }

    public static void Linger(string path, byte[] bytes)
    {
        lock (Gate)
        {
            _kept[path] = new Kept(bytes, Environment.TickCount64);
            Prune();
        }
    }

    // The stale go first, then the oldest until the rest fit.
    static void Prune()
    {
        var now = Environment.TickCount64;
        foreach (var old in _kept.Where(p => now - p.Value.At > KeepMs).Select(p => p.Key).ToList())
            _kept.Remove(old);
        while (_kept.Values.Sum(k => k.Bytes.LongLength) > MaxBytes)
            _kept.Remove(_kept.MinBy(p => p.Value.At).Key);
    }
}
