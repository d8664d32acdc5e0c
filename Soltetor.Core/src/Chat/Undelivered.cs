namespace Soltetor.Core.Chat;

/// <summary>
/// The note under a message that has never left, because the person it was to has not
/// been seen for a while.
///
/// It re-reads facts already stored, when the message was written and whether it was
/// delivered, rather than keeping a timer of its own.
/// </summary>
public static class Undelivered
{
    // Six days.
    public const long StaleAfterMs = 6L * 86400000;

    /// <summary>A message that never left, and has waited longer than
    /// <see cref="StaleAfterMs"/>.</summary>
    public static bool Stale(long sentAt, long now, bool delivered) =>
        !delivered && now - sentAt > StaleAfterMs;

    /// <summary>Whether the note shows under an undelivered message.</summary>
    ///
    /// <param name="sentAt">When the message was written.</param>
    /// <param name="now">The current time.</param>
    /// <param name="delivered">Whether it reached the other side.</param>
    /// <param name="gone">The person has said they have deleted their ID.</param>
    /// <param name="heardAt">When that was heard; the note only shows for messages
    /// written after it.</param>
    public static bool ShowsNote(long sentAt, long now, bool delivered, bool gone, long? heardAt) =>
        !delivered && (gone || Stale(sentAt, now, delivered))
            // Only while it still fits the message below.
            && (heardAt is not { } at || at < sentAt);

    /// <summary>
    /// Shown only where ShowsNote says so; the text itself carries no check.
    /// </summary>
    public static string Note(string name) => "Not delivered. " + name + " hasn't been on Soltetor for a while.";

    // Carries no time ("Not delivered. N is no longer on Soltetor as of August 12, 2026").
    public static string LeftNote(string name) => name + " is no longer on Soltetor";
}
