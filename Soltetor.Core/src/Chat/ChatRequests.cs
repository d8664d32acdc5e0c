namespace Soltetor.Core.Chat;

/// <summary>
/// What the request panel says where the wording is ours to decide.
/// </summary>
/// <remarks>
/// This holds the words, the two deadlines and the state transitions of a request. It is a pure
/// function over the request row.
/// </remarks>
public static class ChatRequests
{
    /// <summary>
    /// How long a decline waits before asking again is offered, counted from the decline itself
    /// rather than from when the request was sent.
    /// </summary>
    public const long AskAgainAfterDeclineMs = 24L * 60 * 60 * 1000;

    /// <summary>How long an unanswered request waits before asking again is offered at all.</summary>
    public const long NoAnswerAfterMs = 7L * 24 * 60 * 60 * 1000;

    /// <summary>The stored row states.</summary>
    public const int StateWaiting = 2;
    /// <summary>
    /// Stored row values; they are persisted, so changing them misreads existing rows.
    /// </summary>
    public const int StateDeclined = 3;

    /// <summary>
    /// False, deliberately: a decline carries no alert, no sound and no flash.
    /// </summary>
    public const bool DeclineWakes = false;

    /// <summary>
    /// The row text once the peer has declined.
    /// </summary>
    public const string DeclinedText = "They declined. You can ask again later.";
    public const string NoAnswer = "No answer yet";

    /// <summary>The words the panel shows, one per action.</summary>
    public const string AskAgain = "Ask again";
    public const string NotNow = "Not now";
    public const string Accept = "Accept";
    public const string Block = "Block";

    /// <summary>The small header over the declined rows, since they are not asks anyone waits on.</summary>
    public const string DeclinedSection = "Declined";

    /// <summary>What the invitation row reads as while it is waiting to be sent.</summary>
    public const string RequestSent = "Request sent";
    public const string WaitingHint = "Delivered when they're reachable";

    /// <summary>
    /// The subtitle over the requests list.
    /// </summary>
    public const string RequestsSubtitle =
        "People you haven't chatted with yet. They don't know if you've seen their request.";

    /// <summary>The drawer's block confirmation, routed through the one confirmation builder.</summary>
    public static (string Title, string Body, string Confirm) BlockConfirm(string name)
    {
        // The Block entry is expected to yield a confirmation; the null-forgiving Value throws if
        // it ever yields none.
        var (title, body, _) = InfoRules.Confirmation(InfoRules.Entry.Block, name)!.Value;
        // The confirm button reuses the panel's Block word.
        return (title, body + " Unblock in Settings › Blocked.", Block);
    }

    /// <summary>What one event does to a request whose peer has neither accepted nor declined.</summary>
    /// <remarks>
    /// A waiting request becomes declined on a decline and accepted on an accept or a message. A
    /// declined one becomes accepted the same way, or waiting again when asked again. Anything else
    /// leaves the state as it is.
    /// </remarks>
    public static State Next(State state, Event e) => (state, e) switch
    {
        (State.Waiting, Event.Decline) => State.Declined,
        (State.Waiting, Event.Accept or Event.Message) => State.Accepted,
        (State.Declined, Event.AskAgain) => State.Waiting,
        (State.Declined, Event.Accept or Event.Message) => State.Accepted,
        _ => state,
    };

    /// <summary>Whether an answered request has anything to tell the tray about.</summary>
    /// <remarks>
    /// A reply opens a real chat, so it earns the one notification a message from the new sender
    /// would get anyway.
    /// </remarks>
    public static bool Notifies(Event e) => e is Event.Message;

    /// <summary>Whether the panel offers asking again, given the row's timestamps.</summary>
    public static bool AskAgainEnabled(bool declined, long sentAt, long? declinedAt, long now) => declined
        ? declinedAt is { } at && now - at >= AskAgainAfterDeclineMs
        : now - sentAt >= NoAnswerAfterMs;

    /// <summary>The state word a row shows, which only ever depends on the request.</summary>
    /// <remarks>
    /// A declined row says so plainly. A pending one shows the no-answer word once its timer has run
    /// out, and the waiting hint before that.
    /// </remarks>
    public static string Label(bool declined, long sentAt, long? declinedAt, long now) => declined
        ? DeclinedText
        : AskAgainEnabled(false, sentAt, declinedAt, now) ? NoAnswer : WaitingHint;

    /// <summary>Label over the boxed rows, against the real clock, for the caller that has no test clock.</summary>
    public static string Label(ConversationSummary request, long? now = null) => Label(
        request.IsDeclined,
        request.AskedAt ?? 0,
        request.DeclinedAt,
        now ?? ClockOffset.NowMs());

    /// <summary>AskAgainEnabled over the boxed rows and the real clock; see <see cref="Label(ConversationSummary, long?)"/>.</summary>
    public static bool AskAgainEnabled(ConversationSummary request, long? now = null) => AskAgainEnabled(
        request.IsDeclined,
        request.AskedAt ?? 0,
        request.DeclinedAt,
        now ?? ClockOffset.NowMs());

    /// <summary>What can happen to a request whose peer has not answered.</summary>
    public enum State
    {
        /// <summary>
        /// Declared first, so a default State is Unknown; Next leaves Unknown and Accepted as they
        /// are for every event.
        /// </summary>
        Unknown,
        Waiting,
        Declined,
        Accepted,
    }

    /// <summary>What a received frame or a local action does to that state.</summary>
    public enum Event
    {
        /// <summary>
        /// Events that do not apply to a state, such as AskAgain while waiting, change nothing.
        /// </summary>
        Decline,
        Accept,
        Message,
        AskAgain,
    }
}
