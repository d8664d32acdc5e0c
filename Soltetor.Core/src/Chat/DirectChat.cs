namespace Soltetor.Core.Chat;

/// <summary>
/// The rules for what a person's message does when it arrives outside a group.
/// </summary>
public static class DirectChat
{
    /// <summary>
    /// These numbers are the states State returns. Incoming's switch compares against them.
    /// </summary>
    public const int StateTheirRequest = 0;
    public const int StateAccepted = 1;
    public const int StateWaiting = 2;
    public const int StateDeclined = 3;
    public const int StateHidden = 4;

    // Call declines
    public const string Busy = "busy";

    public enum Kind { Text, File, Call, GroupText }
    public enum Outcome { Message, Request, Ring, Busy, Dropped, GroupMessage }

    /// <summary>Whether the conversation is accepted and neither blocked nor left.</summary>
    public static bool Allowed(int? accepted, bool blocked = false, bool left = false, bool sharesGroup = false)
        => !blocked && !left && accepted == StateAccepted;

    /// <summary>
    /// The chat's state is all that decides this; the sharesGroup argument has no effect on
    /// Allowed.
    /// </summary>
    public static bool Allowed(ConversationSummary chat, bool blocked = false, bool left = false)
        => Allowed(State(chat), blocked, left);

    public static int? State(ConversationSummary? chat)
        => chat is null ? null
            : chat.IsRequest ? StateTheirRequest
            : chat.IsAwaitingAccept ? StateWaiting
            : chat.IsDeclined ? StateDeclined
            : chat.IsHiddenRequest ? StateHidden
            : StateAccepted;

    /// <summary>
    /// What one inbound message does. Blocked or left drops it, group text goes to the group, a call rings only
    /// when allowed; anything else is a message or a request depending on the conversation's state.
    /// </summary>
    public static Outcome Incoming(Kind kind, int? accepted, bool blocked = false,
        bool left = false, bool knownContact = false, bool sharesGroup = false)
    {
        if (blocked || left) return Outcome.Dropped;
        // Group text is routed before the conversation state is consulted, so it never becomes a
        // request.
        if (kind is Kind.GroupText) return Outcome.GroupMessage;
        var allowed = Allowed(accepted, blocked, left, sharesGroup);
        // A call that is not allowed is answered busy, not dropped, unless blocked or left.
        if (kind is Kind.Call) return allowed ? Outcome.Ring : Outcome.Busy;
        return accepted switch
        {
            StateAccepted or StateWaiting or StateDeclined => Outcome.Message,
            StateTheirRequest or StateHidden => Outcome.Request,
            _ => knownContact ? Outcome.Message : Outcome.Request,
        };
    }

    /// <remarks>
    /// True when a first message, with no conversation yet, opens the thread as a request.
    /// </remarks>
    public static bool FirstIsRequest(Kind kind, bool sharesGroup, bool knownContact = false)
        => Incoming(kind, null, false, false, knownContact, sharesGroup) == Outcome.Request;

    /// <summary>The reason code for an incoming call we decline, or null to let it ring.</summary>
    public static string? CallDecline(bool allowed) => allowed ? null : Busy;
}
