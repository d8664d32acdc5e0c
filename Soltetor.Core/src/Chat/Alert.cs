namespace Soltetor.Core.Chat;

/// <summary>
/// One notification the service raises: what it says, the chat or folder it opens, and whether
/// it is a buzz, can be replied to, or is about a call.
/// </summary>
public sealed record Alert(string Title, string Text, string? Conversation = null, string? Folder = null,
    bool IsBuzz = false, bool CanReply = true, CallAlert? Call = null);

/// <summary>The call an <see cref="Alert"/> is about: ringing now, or missed.</summary>
public sealed record CallAlert(string CallId, string Peer, CallNotice.Kind Kind, bool Ringing, long OfferTs);
