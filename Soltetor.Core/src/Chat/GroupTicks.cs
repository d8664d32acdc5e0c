using System.Linq;

namespace Soltetor.Core.Chat;

/// <summary>
/// How a bubble's ticks are drawn in a group. This is not the tick icon; the bubble's
/// state is worked out here, where the rules are testable.
///
/// A bubble in a group goes pending then sent, delivered, read, where the bubble's state
/// is the worst over the people aimed at it: you are only read once everyone has read.
/// People the message was given up on are left out of that.
/// </summary>
public static class GroupTicks
{
    /// <summary>
    /// The pending spinner's accessibility name and its Detail line: the message has
    /// not been handed to anybody yet.
    /// </summary>
    public const string Sending = "Sending\u2026";

    /// <summary>
    /// The worst state over everybody the message is still aimed at.
    /// </summary>
    public static MessageState BubbleState(IReadOnlyList<MessageState> all)
    {
        // Given-up copies are dropped first, so one unreachable member never holds the bubble
        // below Read.
        var states = all.Where(s => s != MessageState.GivenUp).ToList();

        // Everybody has given up, or there was never anybody to send it to: nothing is coming.
        if (states.Count == 0)
            return all.Count > 0 ? MessageState.ReadUnacknowledged : MessageState.Delivered;
        // Checked before the Read and Delivered tests, which would also pass on a mix; the first
        // all-equal match decides.
        if (states.All(s => s == MessageState.Pending))
            return MessageState.Pending;
        if (states.All(s => s == MessageState.Read))
            return MessageState.Read;
        // Relies on the enum order Pending < ReadUnacknowledged < Delivered < Read, so one Read
        // and one Delivered make Delivered.
        if (states.All(s => s >= MessageState.Delivered))
            return MessageState.Delivered;
        return MessageState.ReadUnacknowledged;
    }

    // --- The Detail line across several people ---------------------------------------
    //
    // The one-to-one line is "Sent 7:30 PM" or "Delivered 7:30 PM". In a group each
    // step is counted over the people it was aimed at.

    /// <summary>
    /// The Detail line for a group message. <paramref name="all"/> is the state of every
    /// copy of it.
    ///
    /// Where nobody has taken it, it says it is still sending. Otherwise each step is
    /// counted; <paramref name="pendingNames"/> names whoever is left, and
    /// <paramref name="givenUpNames"/> those it could not be delivered to.
    /// </summary>
    public static string Detail(
        IReadOnlyList<MessageState> all,
        string? time = null,
        IReadOnlyList<string>? pendingNames = null,
        IReadOnlyList<string>? givenUpNames = null)
    {
        var prefix = time is null ? "Sent" : $"Sent {time}";
        // Counted over all, not the filtered list, so the couldn't-deliver clause survives even
        // when everybody else has taken it.
        var nGivenUp = all.Count(s => s == MessageState.GivenUp);
        var couldnt = nGivenUp > 0 ? CouldntDeliver(nGivenUp, givenUpNames ?? Array.Empty<string>()) : null;
        var states = all.Where(s => s != MessageState.GivenUp).ToList();
        var n = states.Count;
        // Nobody at all, or everybody has given up: the line says so rather than going quiet.
        if (n == 0)
            return couldnt is null ? prefix : $"{prefix} · {couldnt}";
        // ReadUnacknowledged is what "sent" parses to, so this counts everyone past pending; for
        // example two sent, one read and one pending out of four gives "Sent to 3 of 4".
        var nTaken = states.Count(s => s >= MessageState.ReadUnacknowledged);

        // Nobody has taken it, and "Sent 7:30 PM" would be a lie.
        if (nTaken == 0)
            return couldnt is null ? Sending : $"{Sending} · {couldnt}";

        // Each step counts those at that step or beyond, so the figures never shrink from left to
        // right.
        var parts = new List<string> { $"{prefix} to {nTaken} of {n}" };
        var nDelivered = states.Count(s => s >= MessageState.Delivered);
        if (nDelivered > 0) parts.Add($"Delivered to {nDelivered} of {n}");
        var nRead = states.Count(s => s == MessageState.Read);
        if (nRead > 0) parts.Add($"Read by {nRead} of {n}");
        var nPending = states.Count(s => s == MessageState.Pending);
        if (nPending > 0) parts.Add($"Not yet sent to {Who(nPending, pendingNames ?? Array.Empty<string>())}");
        // Last, so it does not read as if it were about those counted before it.
        if (couldnt is not null) parts.Add(couldnt);
        return string.Join(" · ", parts);
    }

    // --- Couldn't deliver ------------------------------------------------------------

    public static string CouldntDeliver(int count, IReadOnlyList<string> names) =>
        "Couldn't be delivered to " + Who(count, names);

    static string Who(int count, IReadOnlyList<string> names)
    {
        // Without names only the count shows, as "1 member" or "3 members".
        if (names.Count == 0)
            return count == 1 ? "1 member" : $"{count} members";
        var shown = names.Take(3).ToList();
        // The count may be larger than the names given, so the rest are still counted.
        var more = Math.Max(names.Count, count) - shown.Count;
        var list = string.Join(", ", shown);
        return more > 0 ? $"{list} and {more} more" : list;
    }

    /// <summary>
    /// What a state stored as text means. Sending and Pending are both the copy on its
    /// way out.
    /// </summary>
    public static MessageState ParseState(string name) => name switch
    {
        "sending" or "pending" => MessageState.Pending,
        "sent" => MessageState.ReadUnacknowledged,
        "delivered" => MessageState.Delivered,
        "read" => MessageState.Read,
        "givenUp" => MessageState.GivenUp,
        _ => throw new ArgumentException($"Unknown state '{name}'", nameof(name)),
    };
}
