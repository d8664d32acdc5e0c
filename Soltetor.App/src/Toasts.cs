using System.Security.Cryptography;
using System.Text;
using Soltetor.Core;
using Soltetor.Core.Chat;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Soltetor.App;

/// <summary>
/// Windows action-centre notifications: actionable toasts that reply and mark-as-read in the
/// background, folder-picture toasts, and incoming-call toasts.
/// </summary>
public static class Toasts
{
    /// <summary>Chat toasts are grouped by chat (<see cref="Tag"/> of the conversation).</summary>
    public const string ChatGroup = "chat";

    /// <summary>Folder-picture toasts are grouped by folder.</summary>
    public const string FolderGroup = "folder";

    /// <summary>Incoming-call toasts, grouped together so a new call can't stack beside the old one.</summary>
    public const string CallGroup = "call";

    /// <summary>Everything that's just a line of text.</summary>
    public const string PlainGroup = "plain";

    /// <summary>The argument holding the reply.</summary>
    public const string ReplyBox = "reply";

    /// <summary>The label on the button that sends the reply.</summary>
    public const string ReplyAction = "Reply";

    /// <summary>The label on the button that marks the chat as read.</summary>
    public const string MarkReadAction = "Mark as read";

    /// <summary>What the reply box asks.</summary>
    public const string ReplyHint = "Type a reply";

    /// <summary>Whether windows' notification subsystem is there to use.</summary>
    public static bool Available { get; private set; }

    /// <summary>
    /// Listens for clicks. Toasts activate out of process, so this has to run before the first toast
    /// shows; if it fails, toasts aren't used and the tray balloon takes over.
    /// </summary>
    public static void Start(Action<Activation> onActivated)
    {
        try
        {
            // The handler only ever sees the argument string and input, so any exception in
            // parsing or in the callback is logged here rather than escaping into the notification
            // runtime's thread.
            ToastNotificationManagerCompat.OnActivated += e =>
            {
                try
                {
                    // A null result means the click carried nothing actionable, and it is ignored.
                    if (Parse(e.Argument, e.UserInput) is { } a) onActivated(a);
                }
                catch (Exception ex) { Log.Error("Toasts", "Couldn't handle a toast click", ex); }
            };
            // Only set once the subscription succeeded; every Show and Remove checks this first.
            Available = true;
        }
        catch (Exception ex)
        {
            Log.Error("Toasts", "Toasts aren't available; using balloon tips", ex);
            Available = false;
        }
    }

    internal static Activation? Parse(string argument, IDictionary<string, object> input)
    {
        // Keys that weren't added to the toast come back as null through ArgOrNull rather than throwing.
        ToastArguments args = ToastArguments.Parse(argument);
        string? ArgOrNull(string key) => args.Contains(key) ? args.Get(key) : null;

        string? conversation = ArgOrNull("conv");
        switch (ArgOrNull("action"))
        {
            case ReplyBox:
                // The typed text arrives under the same key as the text box id; anything that
                // isn't a string counts as no reply.
                string? body = input is not null && input.TryGetValue(ReplyBox, out object? raw) ? raw as string : null;
                // An empty or whitespace-only reply, or one without a chat, sends nothing; the
                // text is trimmed before sending.
                return conversation is null || string.IsNullOrWhiteSpace(body)
                    ? null
                    : new Activation.Reply(conversation, body.Trim());
            case "read":
                return conversation is null ? null : new Activation.MarkRead(conversation);
            case "accept":
                // Both the call id and the peer must be present, or the click is dropped.
                return ArgOrNull(CallGroup) is not { } accepted || ArgOrNull("peer") is not { } acceptingFrom
                    ? null
                    : new Activation.Accept(accepted, acceptingFrom);
            case "decline":
                return ArgOrNull(CallGroup) is not { } declined || ArgOrNull("peer") is not { } decliningFrom
                    ? null
                    : new Activation.Decline(declined, decliningFrom);
            case "open":
                // Open always succeeds, with either value null when the toast had none.
                return new Activation.Open(conversation, ArgOrNull("folder"));
            default:
                return null;
        }
    }

    /// <summary>A plain line of text: errors, and the fallback when there's no message on hand.</summary>
    public static bool Show(string title, string text)
    {
        if (!Available) return false;
        try
        {
            // Every plain toast shares one tag and group, so each new one replaces the previous.
            new ToastContentBuilder()
                .AddArgument("action", "open")
                .AddText(title)
                .AddText(text)
                .Show(toast => { toast.Tag = PlainGroup; toast.Group = PlainGroup; });
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Toasts", "Couldn't show a toast", ex);
            return false;
        }
    }

    /// <summary>
    /// Shows an alert as a windows toast: a message gets the reply box and mark-as-read
    /// (not on the lock screen; the reply box also not when hidden), a folder picture just opens the
    /// folder, a ringing call gets accept and decline. Returns false when toasts aren't available,
    /// and the tray balloon takes over.
    /// </summary>
    public static bool Show(Alert shown, Alert alert, bool hidden, bool locked)
    {
        if (!Available) return false;
        try
        {
            var toast = new ToastContentBuilder()
                .AddArgument("action", "open")
                .AddText(shown.Title)
                .AddText(shown.Text);

            // The chat and folder ride along as arguments so a click can open the right place.
            if (alert.Conversation is { } conversation) toast.AddArgument("conv", conversation);
            if (alert.Folder is { } folder) toast.AddArgument(FolderGroup, folder);

            string group;
            string tag;
            if (alert.Call is { } call)
            {
                toast.AddArgument(CallGroup, call.CallId).AddArgument("peer", call.Peer);
                // Only a ringing call needs a remaining time; an ended call gets 0 and no expiry.
                long remaining = call.Ringing ? CallNotice.Remaining(call.OfferTs, ClockOffset.NowMs()) : 0;

                if (call.Ringing)
                {
                    // Looping, so the ringing lasts as long as the call is offered.
                    toast.SetToastScenario(ToastScenario.IncomingCall)
                        .AddAudio(new Uri("ms-winsoundevent:Notification.Looping.Call"), loop: true)
                        .AddButton(new ToastButton().SetContent("Accept").AddArgument("action", "accept"))
                        .AddButton(new ToastButton().SetContent("Decline").AddArgument("action", "decline").SetBackgroundActivation());
                }

                // A non-ringing call toast is a missed call; its id is remembered under the chat
                // so clearing the chat clears it too.
                if (!call.Ringing && alert.Conversation is { } missedChat)
                    lock (MissedByChat) (MissedByChat.TryGetValue(missedChat, out var missed) ? missed : MissedByChat[missedChat] = []).Add(call.CallId);

                toast.Show(t =>
                {
                    // One call is one toast: a repeated offer replaces it.
                    t.Tag = call.CallId;
                    t.Group = CallGroup;
                    // Expires when the offer lapses, but never in less than 1 second, so a stale
                    // offer with 0 left still shows briefly.
                    if (call.Ringing) t.ExpirationTime = DateTimeOffset.Now.AddMilliseconds(Math.Max(1_000, remaining));
                });
                return true;
            }

            // Actions need a chat to act on and are kept off the lock screen.
            if (alert.CanReply && alert.Conversation is not null && !locked)
            {
                // When hidden, only mark-as-read is offered, without the reply box.
                if (!hidden)
                    toast.AddInputTextBox(ReplyBox, ReplyHint)
                        .AddButton(new ToastButton().SetContent(ReplyAction).SetTextBoxId(ReplyBox).AddArgument("action", ReplyBox).SetBackgroundActivation());
                toast.AddButton(new ToastButton().SetContent(MarkReadAction).AddArgument("action", "read").SetBackgroundActivation());
            }

            (group, tag) = alert.Folder is not null
                ? (FolderGroup, Tag(alert.Folder))
                : alert.Conversation is not null
                    ? (ChatGroup, Tag(alert.Conversation))
                    : (PlainGroup, PlainGroup);

            // Folder wins over chat when both are set; tags are hashed so the plaintext key isn't
            // stored in the notification history.
            toast.Show(t =>
            {
                // One toast per chat or folder: new lines replace the last.
                t.Tag = tag;
                t.Group = group;
            });
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Toasts", "Couldn't show a toast", ex);
            return false;
        }
    }

    /// <summary>Clears a toast, whatever it says.</summary>
    public static void Remove(string tag, string group)
    {
        if (!Available) return;
        // Removing a toast that's already gone is not an error the caller needs to handle.
        try { ToastNotificationManagerCompat.History.Remove(tag, group); }
        catch (Exception ex) { Log.Error("Toasts", "Couldn't remove a toast", ex); }
    }

    /// <summary>Clears a chat's message toast and the missed-call toasts shown for it.</summary>
    public static void RemoveChat(string conversation)
    {
        Remove(Tag(conversation), ChatGroup);
        HashSet<string>? shown;
        // The set is taken out under the lock, and the removals run outside it so the system call
        // doesn't hold the lock.
        lock (MissedByChat) MissedByChat.Remove(conversation, out shown);
        // A chat with no missed calls gives a null set, treated as empty.
        foreach (string callId in shown ?? [])
            Remove(callId, CallGroup);
    }

    /// <summary>The tag a conversation's toasts are grouped by: stable, but not the plaintext jid.</summary>
    public static string Tag(string key) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 16).ToLowerInvariant();

    /// <summary>The missed-call toasts shown per chat, cleared when that chat's toasts are.</summary>
    private static readonly Dictionary<string, HashSet<string>> MissedByChat = [];

    /// <summary>What to do when somebody clicks a toast.</summary>
    public abstract record Activation
    {
        /// <summary>Opens the app (on the chat or folder a message came from, if there was one).</summary>
        public sealed record Open(string? Conversation, string? Folder) : Activation;

        /// <summary>Sends a reply someone typed into the toast.</summary>
        public sealed record Reply(string Conversation, string Text) : Activation;

        /// <summary>Marks a chat as read from its notification.</summary>
        public sealed record MarkRead(string Conversation) : Activation;

        /// <summary>Answers a ringing call.</summary>
        public sealed record Accept(string CallId, string Peer) : Activation;

        /// <summary>Refuses a ringing call.</summary>
        public sealed record Decline(string CallId, string Peer) : Activation;
    }
}
