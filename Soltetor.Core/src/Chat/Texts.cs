namespace Soltetor.Core.Chat;

/// <summary>A chat's unread count together with the user's own "mark as unread".</summary>
public static class UnreadMark
{
    /// <summary>The count on the badge: the unread messages, or 1 for a marked chat with none.</summary>
    public static int BadgeCount(int unread, bool marked) => unread > 0 ? unread : marked ? 1 : 0;

    public static bool IsUnread(int unread, bool marked) => unread > 0 || marked;

    /// <summary>The menu item that flips the state.</summary>
    public static string MenuTitle(int unread, bool marked) => IsUnread(unread, marked) ? "Mark as read" : "Mark as unread";
}

/// <summary>Texts more than one screen shows.</summary>
public static class SharedStrings
{
    public static string RemoveMemberText(string name) =>
        $"{name} stops getting new messages and files in this group. They keep what they already have.";
}

/// <summary>What to say under an outgoing file that waits for its peer.</summary>
public static class WaitingNote
{
    public static string? Text(bool connecting, bool attemptFailed, bool online, string name) =>
        connecting ? "Connecting…"
        : attemptFailed ? "Couldn't reach " + name + ". Trying again…"
        : online ? "Waiting for " + name + "…"
        : "Sends when " + name + " is online";
}
