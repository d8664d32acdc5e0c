namespace Soltetor.App.Views
{
    using Soltetor.Core.Identity;

    /// <summary>
    /// An item that is currently in use by the user.
    /// </summary>
    public abstract record Item
    {
        /// <summary>
        /// The chat that the user is viewing.
        /// </summary>
        /// <param name="Conversation"> The conversation being viewed. </param>
        public sealed record Chat(string Conversation) : Item;

        /// <summary>
        /// The person that the user is viewing.
        /// </summary>
        /// <param name="Id"> The id of the person. </param>
        public sealed record Person(SoltetorId Id) : Item;

        /// <summary>
        /// The contacts that the user is viewing.
        /// </summary>
        public sealed record Contacts : Item;

        /// <summary>
        /// The shared files that the user is viewing.
        /// </summary>
        /// <param name="Folder"> The directory being viewed. </param>
        public sealed record Shared(string Folder = null) : Item;

        /// <summary>
        /// The settings that the user is viewing.
        /// </summary>
        public sealed record Settings : Item;

        /// <summary>
        /// The requests that the user is viewing.
        /// </summary>
        public sealed record Requests : Item;

        /// <summary>
        /// The archived that the user is viewing.
        /// </summary>
        public sealed record Archived : Item;

        /// <summary>
        /// The starred chats that the user is viewing.
        /// </summary>
        /// <param name="Conversation"> The individual chat. </param>
        public sealed record Starred(string Conversation = null) : Item;

        /// <summary>
        /// The drops that the user is viewing.
        /// </summary>
        public sealed record Drops : Item;

        /// <summary>
        /// The info of the chat that the user is viewing.
        /// </summary>
        /// <param name="Conversation"> The conversation being viewed. </param>
        public sealed record Info(string Conversation) : Item;

        /// <summary>
        /// The media of the chat that the user is viewing.
        /// </summary>
        /// <param name="Conversation"> The conversation being viewed. </param>
        public sealed record Media(string Conversation) : Item;
    }
}
