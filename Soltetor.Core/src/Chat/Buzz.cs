namespace Soltetor.Core.Chat;

/// <summary>
/// A Buzz: a bare asking-for-attention frame that travels the peer's existing crypto session.
/// </summary>
/// <remarks>
/// Not a ChatMessage and nothing is stored. Type 0x17 is the next free code after stickers took 0x16.
/// The rules decide only whether a received Buzz produces any sound, activation or window change.
/// </remarks>
public static class Buzz
{
    /// <summary>The frame code, next after stickers.</summary>
    public const byte Type = 0x17;

    /// <summary>The frame name a diagnostics view shows against the code.</summary>
    public const string Name = "BUZZ";

    /// <summary>How soon a sender may Buzz again, because fast Buzzing feels like harassment.</summary>
    public const long SenderGapMs = 3000;

    /// <summary>The receiver back-stop behind that gap, narrower, so it only catches a stream the honest
    /// sending side already throttles and never a frame it lets through.</summary>
    public const long ReceiverGapMs = 2000;

    /// <summary>How long a Buzz stays honorable, so one buffered a while cannot ring urgently at its turn.</summary>
    public const long MaxSkewMs = 120_000;

    /// <summary>A Buzz wakes a backgrounded window the way a call does.</summary>
    public const bool Wakes = true;

    /// <summary>How long the toast shows.</summary>
    public const int ToastMs = 2000;

    /// <summary>The visible toast text after sending a Buzz.</summary>
    public static string YouBuzzed(string name) => "You buzzed " + name;

    /// <summary>
    /// The visible toast text on receiving a Buzz.
    /// </summary>
    public static string BuzzedYou(string name) => name + " buzzed you";

    /// <summary>How a Buzz reads somewhere without one name, still saying what it is.</summary>
    public const string HiddenTitle = "Buzz";

    /// <summary>The notification title.</summary>
    public static string NotificationTitle(string name) => "Buzz from " + name;

    /// <summary>
    /// The notification body, the same whoever sent it.
    /// </summary>
    public const string NotificationBody = "Tap to open the chat";

    /// <summary>The clickable toast action.</summary>
    public const string Action = "Buzz";

    /// <summary>
    /// The button label while the sender must wait, fed by Countdown.
    /// </summary>
    public static string Wait(int seconds) => $"Buzz in {seconds} s";

    /// <summary>The word a diagnostics view shows for why a Buzz was dropped.</summary>
    public static string Word(Drop drop) => drop switch
    {
        Drop.Blocked => "blocked",
        Drop.Stranger => "stranger",
        Drop.Stale => "stale",
        _ => "too soon",
    };

    /// <summary>How long until this sender may Buzz again; zero when they may now.</summary>
    /// <remarks><paramref name="lastSent"/> is when their last Buzz went out, and the clock is this device's.</remarks>
    public static long SenderWait(long? lastSent, long now)
    {
        // With no earlier Buzz there is nothing to wait on.
        if (lastSent is not { } last)
        {
            return 0;
        }
        // Example: sent at 10000, now 11200, so 3000 - 1200 = 1800 ms to go; past the gap it
        // clamps at zero.
        return System.Math.Max(0, SenderGapMs - (now - last));
    }

    /// <summary>Whole seconds for the button label, rounded up so it never reads zero while still waiting.</summary>
    public static int Countdown(long? lastSent, long now) => (int)((SenderWait(lastSent, now) + 999) / 1000);

    /// <summary>
    /// Why a received Buzz gets no sound, no activation and no visible change, or null when it should
    /// do all three. Decided in the order a drop is cheapest to defend, so a stranger needs no check
    /// on their clock.
    /// </summary>
    /// <param name="from">Whether the sender is a contact, a stranger or blocked.</param>
    /// <param name="ts">The sender's clock, carried in the encrypted payload because the frame adds none.</param>
    /// <param name="lastAcceptedTs">The sender's previous accepted Buzz, null for the first from them.</param>
    /// <param name="now">This device's clock.</param>
    public static Drop? Dropped(Relationship from, long ts, long? lastAcceptedTs, long now)
    {
        // Relationship checks come first, so blocked and stranger drops never look at a timestamp.
        switch (from)
        {
            case Relationship.Blocked:
                return Drop.Blocked;
            case Relationship.Stranger:
                return Drop.Stranger;
        }

        // Skew counts both ways, so a sender clock two minutes ahead is as stale as one two
        // minutes behind; exactly 120000 ms still passes.
        if (System.Math.Abs(now - ts) > MaxSkewMs)
        {
            return Drop.Stale;
        }
        // A gap measured against a clock that moved earlier is negative, which reads as too soon.
        if (lastAcceptedTs is { } last && ts - last < ReceiverGapMs)
        {
            // The gap uses the sender's own timestamps, not this device's clock, so skew between
            // the two clocks does not shift it.
            return Drop.TooSoon;
        }
        return null;
    }

    /// <summary>True when <see cref="Dropped"/> would ring this.</summary>
    public static bool Accepts(Relationship from, long ts, long? lastAcceptedTs, long now)
        => Dropped(from, ts, lastAcceptedTs, now) is null;

    /// <summary>Whether the receiving side admits the sender, decided from local state only.</summary>
    public enum Relationship
    {
        Blocked,
        Stranger,
        Contact,
    }

    /// <summary>Why <see cref="Dropped"/> admits nothing, in the order it is checked.</summary>
    public enum Drop
    {
        Blocked,
        Stranger,
        Stale,
        TooSoon,
    }
}
