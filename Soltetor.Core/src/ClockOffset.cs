using Soltetor.Core.Chat;

namespace Soltetor.Core;

/// <summary>
/// How far this computer's clock is from the inbox server's, learned from its welcome, and the
/// freshness windows that are judged on that shared clock.
/// </summary>
public static class ClockOffset
{
    /// <summary>A mesh packet older, or further ahead, than this is not handled.</summary>
    public const long MeshWindowMs = 15 * 60_000;

    static long _offset;

    /// <summary>Milliseconds to add to the local clock to read the server's.</summary>
    public static long Current => Interlocked.Read(ref _offset);

    /// <summary>The time on the server's clock.</summary>
    public static long NowMs() => Rules.NowMs() + Current;

    /// <summary>Learns the offset from the server's time, less half the round trip when it is known.</summary>
    public static void Update(long? serverNowMs, long? roundTripMs)
    {
        if (serverNowMs is not { } server) return;
        Interlocked.Exchange(ref _offset, server + (roundTripMs ?? 0) / 2 - Rules.NowMs());
    }

    public static bool MeshFresh(long ts, long now) => Math.Abs(now - ts) < MeshWindowMs;

    /// <summary>An offer rings for its lifetime, counted on the shared clock.</summary>
    public static bool CallOfferFresh(long ts, long now) => Math.Abs(now - ts) < Session.CallSignal.OfferLifetime;
}
