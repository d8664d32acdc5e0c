using Soltetor.Core.Group;
using Soltetor.Core.Identity;
using Soltetor.Core.Session;

namespace Soltetor.Core.Chat;

/// <summary>Which destination gets chatted to: one person, or one group's discussion.</summary>
public sealed class ChatTarget : IEquatable<ChatTarget> {
  /// <summary>The conversation key: a person's key, or a group's conversation key.</summary>
  public string Conversation { get; }
  /// <summary>Display name at the time the target was built.</summary>
  public string Name { get; }
  /// <summary>A person's public key; empty for a group.</summary>
  public byte[] PublicKey { get; }

  private ChatTarget(string conversation, string name, byte[] publicKey) {
    Conversation = conversation;
    Name = name;
    PublicKey = publicKey;
  }

  /// <summary>The group id when this is a discussion, else null.</summary>
  public string? GroupId {
    get {
      // GroupIdOf decides from the conversation key alone whether this is a group.
      return MessageStore.GroupIdOf(Conversation);
    }
  }

  /// <summary>The peer to address when this is a person, else null.</summary>
  public Soltetor.Core.Identity.SoltetorId? PeerId => GroupId is null ? Soltetor.Core.Identity.SoltetorId.Parse(Conversation) : null;

  /// <summary>A destination for talking to one person.</summary>
  public static ChatTarget Person(Soltetor.Core.Identity.SoltetorId peer, string name, byte[] publicKey) => new(peer.Raw, name, publicKey);
  /// <summary>A destination for one group's discussion.</summary>
  public static ChatTarget Group(string g, string name) => new(MessageStore.GroupConversation(g), name, []);

  /// <summary>Rebuilds the destination a conversation lives under, or null for a row without one.</summary>
  public static ChatTarget? Of(ConversationSummary summary) => summary.GroupId is { } g ? Group(g, summary.Name) : Soltetor.Core.Identity.SoltetorId.Parse(summary.PeerId) is { } peer ? Person(peer, summary.Name, summary.PublicKey) : null;

  /// <summary>
  /// Equality and hashing use only the conversation key, so two targets with different names or
  /// keys for the same conversation are equal.
  /// </summary>
  public bool Equals(ChatTarget? other) => other is not null && Conversation == other.Conversation;
  public override bool Equals(object? obj) => Equals(obj as ChatTarget);
  public override int GetHashCode() => Conversation.GetHashCode();
}
