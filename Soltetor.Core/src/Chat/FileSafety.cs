namespace Soltetor.Core.Chat;

/// <summary>
/// Rules for received files: spotting programs, and the internet mark Windows uses to warn before running one.
/// </summary>
public static class FileSafety
{
    /// <summary>The extensions Windows treats as something to run rather than open.</summary>
    private static readonly HashSet<string> ProgramExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "exe", "bat", "cmd", "com", "scr", "pif", "lnk", "hta", "js", "jse", "vbs", "vbe",
        "wsf", "wsh", "msi", "msp", "ps1", "reg", "cpl", "jar", "msc", "chm", "url", "scf",
        "appref-ms", "application", "psm1", "vb", "wsc", "sct", "settingcontent-ms",
        "diagcab", "msix", "msixbundle", "appx", "appxbundle", "appinstaller",
    };

    /// <summary>Whether the name's last extension is one Windows treats as a program.</summary>
    public static bool IsProgram(string name)
    {
        // Trailing dots and spaces are trimmed because Windows ignores them, so "a.exe." still
        // counts as exe.
        var clean = Rules.SanitizedName(name).TrimEnd('.', ' ');
        var dot = clean.LastIndexOf('.');
        // A name ending in a dot, or with no dot at all, has no extension.
        return dot >= 0 && dot < clean.Length - 1 && ProgramExtensions.Contains(clean[(dot + 1)..]);
    }

    /// <summary>The warning worded for where it came from.</summary>
    public static string ProgramWarning(string? from) => string.IsNullOrWhiteSpace(from)
        ? "This is a program. It could harm your PC."
        : $"This is a program from {from}. It could harm your PC.";

    /// <summary>
    /// The Zone.Identifier record for a file from elsewhere, which makes Windows treat it as internet content:
    /// it complains before running a program from it.
    /// </summary>
    public const string ZoneIdentifier = "[ZoneTransfer]\r\nZoneId=3\r\n";

    /// <summary>
    /// Mark the file as coming from the internet. False outside Windows or when the mark can't be written.
    /// </summary>
    public static bool MarkFromInternet(string path)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // This writes the Zone.Identifier alternate data stream beside the file's main
            // content. Not every file system supports such streams, in which case the write fails
            // and false is returned.
            File.WriteAllText(path + ":Zone.Identifier", ZoneIdentifier);
            return true;
        }
        catch (Exception) { return false; }
    }
}
