namespace Soltetor.Core.Chat
{
    // The row preview for the last message: the same sent/delivered/read tick
    // as the message itself, "You: " in a group, and the sender's name for
    // someone else's message in a group. It is derived from the message state.

    public static class ListPreview
    {
        // One conversation's row preview.
        public static Prefix For(ConversationSummary c, bool isTyping) =>
            Rule(c.LastIsMine, StateOf(c.LastState), c.IsGroup,
                 c.LastSenderName, c.LastIsDeleted, isTyping);

        /// <summary>
        /// The icon and the name prefix shown before the preview text; an empty Text means no
        /// prefix.
        /// </summary>
        public readonly record struct Prefix(Icon Icon, string Text)
        {
            public static readonly Prefix Nothing = new(Icon.None, "");
        }

        public static Prefix Rule(
            bool isMine,
            State state,
            bool isGroup,
            string senderName,
            bool isDeleted,
            bool isTyping)
        {
            // The "Typing…" line covers the preview either way.
            if (isTyping)
            {
                // Typing wins over every other state, including a deleted last message.
                return Prefix.Nothing;
            }

            // In a group, someone else's message is prefixed with their name.
            var prefixed = isGroup && !isMine;

            // A deleted message never shows a tick, even when it is yours, but a group still names
            // its sender.
            if (isDeleted)
            {
                return new Prefix(Icon.None, prefixed ? NamePrefix(senderName) : "");
            }
            if (!isMine)
            {
                // In a one-to-one chat, the other person's message has neither icon nor prefix.
                return prefixed ? new Prefix(Icon.None, NamePrefix(senderName)) : Prefix.Nothing;
            }
            // Your own message gets its tick, and "You: " in a group.
            return new Prefix(IconFor(state), isGroup ? "You: " : "");
        }

        public enum State
        {
            Sending,
            Sent,
            Delivered,
            Read,
            Failed,
        }

        public enum Icon
        {
            None,
            Clock,
            Tick,
            DoubleTick,
            DoubleTickRead,
            Failed,
        }

        // How far along the message has got.
        public static Icon IconFor(State state) => state switch
        {
            State.Sending => Icon.Clock,
            State.Sent => Icon.Tick,
            State.Delivered => Icon.DoubleTick,
            State.Read => Icon.DoubleTickRead,
            State.Failed => Icon.Failed,
            _ => Icon.None,
        };

        /// <summary>
        /// Only these four states are mapped; every other value, including any failure state, reads
        /// as Sending and shows the clock. ReadUnacknowledged shows a single tick, not a read mark.
        /// </summary>
        public static State StateOf(MessageState state) => state switch
        {
            MessageState.Pending => State.Sending,
            MessageState.ReadUnacknowledged => State.Sent,
            MessageState.Delivered => State.Delivered,
            MessageState.Read => State.Read,
            _ => State.Sending,
        };

        // A state by name. An unknown name throws rather than handing back
        // something made up.
        public static State ParseState(string name) => name switch
        {
            "sending" => State.Sending,
            "sent" or "onServer" => State.Sent,
            "delivered" => State.Delivered,
            "read" => State.Read,
            "failed" => State.Failed,
            _ => throw new ArgumentException($"Unknown state '{name}'", nameof(name)),
        };

        /// <summary>
        /// Throws on an unknown name, like ParseState. Names are case-sensitive: "DoubleTick" is
        /// rejected.
        /// </summary>
        public static Icon ParseIcon(string name) => name switch
        {
            "none" => Icon.None,
            "clock" => Icon.Clock,
            "tick" => Icon.Tick,
            "doubleTick" => Icon.DoubleTick,
            "doubleTickRead" => Icon.DoubleTickRead,
            "failed" => Icon.Failed,
            _ => throw new ArgumentException($"Unknown icon '{name}'", nameof(name)),
        };

        /// <summary>
        /// A null or empty name gives no prefix at all, never a bare ": ".
        /// </summary>
        private static string NamePrefix(string senderName) =>
            string.IsNullOrEmpty(senderName) ? "" : $"{senderName}: ";
    }
}
