using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Soltetor.App;

/// <summary>Opening a received file the way Windows does, with a warning instead whenever the file is a program.</summary>
public static class FileOpen {
    public const string OpenWithTitle = "Open with…";

    public static void Open(Window owner, string path, string from) {
        if (!Guard(owner, path, from)) { return; }
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Error("Files", "Couldn't open file", ex); }
    }

    /// <summary>The Windows Open with dialog, aimed at the received copy exactly as the shortcut would be.</summary>
    public static void OpenWith(Window owner, string path, string from) {
        if (!Guard(owner, path, from)) { return; }
        // rundll32 is started directly rather than through the shell, with the path passed as the
        // argument to OpenAs_RunDLL.
        try { Process.Start(new ProcessStartInfo("rundll32.exe", "shell32.dll,OpenAs_RunDLL " + path) { UseShellExecute = false }); }
        catch (Exception ex) { Log.Error("Files", "Couldn't show Open with", ex); }
    }

    /// <summary>Selecting a file is always safe, because a program only ever starts when someone runs it in the folder.</summary>
    public static void ShowInFolder(string path) {
        // Marked before Explorer shows it, so running it from the folder still gets the Windows
        // download warning.
        Core.Chat.FileSafety.MarkFromInternet(path);
        try { Process.Start("explorer.exe", $"/select,\"{path}\""); }
        catch (Exception ex) { Log.Error("Files", "Couldn't show in folder", ex); }
    }

    /// <summary>
    /// Returns true only for a non-program, and that file is marked as from the internet first. A
    /// program is never handed to the shell: the user can only choose to see it in its folder.
    /// </summary>
    static bool Guard(Window owner, string path, string from) {
        var name = Path.GetFileName(path);
        if (Core.Chat.FileSafety.IsProgram(name)) {
            if (Dialogs.Confirm(owner, name, Core.Chat.FileSafety.ProgramWarning(from), "Show in Folder", false)) { ShowInFolder(path); }
            return false;
        }
        Core.Chat.FileSafety.MarkFromInternet(path);
        return true;
    }
}
