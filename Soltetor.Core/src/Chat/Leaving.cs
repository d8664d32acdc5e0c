namespace Soltetor.Core.Chat;

/// <summary>
/// Deleting your ID as shared text: the confirmation, the line everyone else who
/// had you as a contact reads, and the one they read once this device is gone.
///
/// There is nothing a device wakes to: it is shown the next time somebody opens
/// the chat.
/// </summary>
public static class Leaving
{
    // --- One copy not taken in time --------------------------------------------------

    /// <summary>The longest a whole leaving waits for the network's acceptance of one
    /// copy. Device-local, so not a constant of the server.</summary>
    public const int SendCapMs = 5000;

    // A leaving is never queued to wake a device that is offline.
    public const bool Wakes = false;

    // --- The wording, in one place ---------------------------------------------------

    // The fact, nothing about why, and nothing that pretends the ID will return.
    public const string ConfirmationText =
        "This can't be undone. Without your recovery phrase, this Soltetor ID is gone for good. " +
        "People you chatted with will see that you've left.";

    /// <summary>
    /// The name is joined as given; an empty name yields a line starting with a space.
    /// </summary>
    public static string SystemLine(string name) => name + " has deleted their Soltetor ID";

    // Carries no time ("Not delivered. N is no longer on Soltetor as of August 12, 2026").
    public static string NoLongerNote(string name) => name + " is no longer on Soltetor";
}
