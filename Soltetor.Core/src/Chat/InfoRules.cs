namespace Soltetor.Core.Chat;

/// <summary>
/// Which rows the chat info screen shows, and how its menu entries read. Where
/// there is nothing to do, the row or entry is left out rather than greyed,
/// because a disabled row tells the tester something is broken rather than that
/// there is nothing to do yet.
/// </summary>
public static class InfoRules
{
    /// <summary>
    /// Order in each enum is not the display order; the lists built below set that.
    /// </summary>
    public enum Tile { Message, VoiceCall, VideoCall }
    public enum Row { Archive, Unarchive, Starred, Media, SharedFolders }

    public enum Entry
    {
        SearchInChat, ClearChat, Block, Unblock, RemoveContact, DeleteChat,
        LeaveGroup, DeleteGroup,
    }

    /// <summary>
    /// What the info screen needs to know about the chat it shows.
    /// </summary>
    public sealed record Context(
        bool IsGroup,
        bool IsAdmin = false,
        bool IsMember = true,
        bool IsBlocked = false,
        bool IsArchived = false,
        bool IsEnded = false,
        int SharedFolders = 0);

    // --- The header, below the name --------------------------------------------------

    /// <summary>Message for a one-to-one chat, and voice and video call tiles when a
    /// call can be made.</summary>
    public static IReadOnlyList<Tile> Actions(Context c, bool canCall)
    {
        var tiles = new List<Tile>();
        if (!c.IsGroup) tiles.Add(Tile.Message);
        if (canCall) tiles.AddRange([Tile.VoiceCall, Tile.VideoCall]);
        return tiles;
    }

    public static IReadOnlyList<Row> ChatRows(Context c)
    {
        // Archive and Unarchive swap on state, so exactly one of them is always present.
        var rows = new List<Row> { c.IsArchived ? Row.Unarchive : Row.Archive, Row.Starred, Row.Media };
        if (c.SharedFolders > 0) rows.Add(Row.SharedFolders);
        return rows;
    }

    // --- The menu at the foot --------------------------------------------------------

    public static IReadOnlyList<Entry> Menu(Context c)
    {
        var entries = new List<Entry> { Entry.SearchInChat, Entry.ClearChat };
        // A one-to-one chat always offers block or unblock, remove and delete, whatever the group
        // flags say.
        if (!c.IsGroup)
        {
            entries.Add(c.IsBlocked ? Entry.Unblock : Entry.Block);
            entries.Add(Entry.RemoveContact);
            entries.Add(Entry.DeleteChat);
            return entries;
        }
        // Leaving the group, and deleting it for everyone when you are its admin,
        // only while I am still in it and the group is still going.
        var leaveable = c.IsMember && !c.IsEnded;
        if (leaveable) entries.Add(Entry.LeaveGroup);
        // An admin who has left or whose group has ended gets no Delete group entry, only Delete
        // chat.
        if (leaveable && c.IsAdmin) entries.Add(Entry.DeleteGroup);
        // A chat you are no longer in has nothing to leave, but it can still be
        // deleted from this device.
        if (!leaveable) entries.Add(Entry.DeleteChat);
        return entries;
    }

    /// <summary>
    /// Everything but search and unblock counts as destructive, including Clear chat and Leave
    /// group.
    /// </summary>
    public static bool IsDestructive(Entry e) => e is not (Entry.SearchInChat or Entry.Unblock);

    /// <summary>The label of each entry, with the person's name where it names one.</summary>
    public static string Title(Entry e, string name) => e switch
    {
        Entry.SearchInChat => "Search in chat",
        Entry.ClearChat => "Clear chat",
        Entry.Block => $"Block {name}",
        Entry.Unblock => $"Unblock {name}",
        Entry.RemoveContact => "Remove contact",
        Entry.DeleteChat => "Delete chat",
        Entry.LeaveGroup => "Leave group",
        _ => "Delete group",
    };

    /// <summary>
    /// Search and Unblock fall through to null: they run without a confirmation.
    /// </summary>
    public static (string Heading, string? Body, string Confirm)? Confirmation(Entry e, string name) => e switch
    {
        Entry.ClearChat =>
            ("Clear this chat?", $"Deletes the messages and files from this device. {name} keeps their copy.", "Clear chat"),
        Entry.Block =>
            ($"Block {name}?", "They won't be able to message or call you or see you nearby. They aren't told.", "Block"),
        Entry.RemoveContact =>
            ($"Remove {name}?", $"Deletes this chat, forgets {name}, and leaves folders they shared with you. They can send a new chat request later. They aren't told.", "Remove contact"),
        Entry.DeleteChat =>
            ("Delete this chat?", $"Deletes the messages and files from this device. {name} keeps their copy. You stay contacts.", "Delete chat"),
        Entry.LeaveGroup =>
            ("Leave this group?", "You'll keep the messages you have. Members see that you left.", "Leave group"),
        Entry.DeleteGroup =>
            ("Delete this group?", "Removes everyone and ends the group for all members.", "Delete group"),
        _ => null,
    };

    /// <summary>The confirmation for removing a member from a group.</summary>
    public static (string Heading, string Body, string Confirm) RemoveMemberConfirmation(string name) =>
        ($"Remove {name} from the group?", SharedStrings.RemoveMemberText(name), "Remove");

    /// <summary>
    /// Clear and delete on a group only touch this device, and say so.
    /// </summary>
    public static (string Heading, string? Body, string Confirm)? GroupConfirmation(Entry e) => e switch
    {
        Entry.ClearChat =>
            ("Clear this chat?", "Deletes the messages and files from this device. Other members keep their copies.", "Clear chat"),
        Entry.DeleteChat =>
            ("Delete this chat?", "Deletes the messages and files from this device. Other members keep their copies.", "Delete chat"),
        _ => Confirmation(e, ""),
    };
}
