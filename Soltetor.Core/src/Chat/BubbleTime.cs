namespace Soltetor.Core.Chat;

/// <summary>
/// The bubble time-stamp rules. A time shows only on the last message of a run from one sender; a
/// longer gap between two messages shows a small pause label ahead of the message after it.
/// </summary>
/// <remarks>
/// A run is consecutive messages from the same sender whose gaps stay within <see cref="RunGap"/>. A
/// longer gap starts a new run, and the earlier one's time is due. A gap longer than
/// <see cref="PauseGap"/> also shows a pause label, except across a day break. A day break always
/// ends a run, so its date line stands alone. System events break a run without showing a time.
/// </remarks>
public static class BubbleTime
{
    /// <summary>A gap longer than this closes a run and shows its time.</summary>
    public const long RunGap = 5 * 60 * 1000;

    /// <summary>A gap longer than this shows a pause label.</summary>
    public const long PauseGap = 15 * 60 * 1000;

    /// <summary>The detail line shows under a touched or right-clicked bubble, and goes on its own.</summary>
    public const int DetailAutoHideMs = 6000;

    /// <summary>One laid-out bubble, in the order they are laid out.</summary>
    public readonly record struct Input(string Sender, long Timestamp, bool IsSystem, bool NewDay);

    /// <summary>What one bubble shows about its time.</summary>
    public readonly record struct Flags(bool ShowsTime, bool PauseStampBefore);

    /// <summary>The time rules for an ordered list, one flag record out per bubble.</summary>
    /// <remarks>
    /// A system bubble gets an empty record and does not continue a run, so the message before it
    /// shows its time.
    /// </remarks>
    public static Flags[] Rule(IReadOnlyList<Input> messages)
    {
        // System bubbles keep the default record, so both flags are false for them.
        var flags = new Flags[messages.Count];
        for (var i = 0; i < messages.Count; i++)
        {
            var m = messages[i];
            if (m.IsSystem)
            {
                continue;
            }
            // The last bubble always shows its time, since nothing after it can continue its run.
            var showsTime = i == messages.Count - 1 || !Continues(m, messages[i + 1]);
            // Measured against the previous bubble of any sender, system events included; a bubble
            // after a day break never gets a pause label, because its date line already marks the
            // gap.
            var pauseBefore = i > 0 && !m.NewDay && m.Timestamp - messages[i - 1].Timestamp > PauseGap;
            flags[i] = new Flags(showsTime, pauseBefore);
        }
        return flags;
    }

    /// <summary>
    /// Runs are judged on the next bubble only, so a five-minute gap is allowed exactly: 300000 ms
    /// continues, 300001 ms breaks.
    /// </summary>
    private static bool Continues(Input m, Input next) =>
        !next.IsSystem && !next.NewDay && next.Sender == m.Sender && next.Timestamp - m.Timestamp <= RunGap;
}
