namespace Soltetor.Core.Chat;

/// <summary>One reaction, as the database holds it.</summary>
public sealed record StoredReaction(string MessageId, string Reactor, string Emoji, long At);
