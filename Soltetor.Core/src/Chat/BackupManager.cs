/*
 * Keeps the backup path and the time of the last backup in Settings, and runs backups and restores
 * on a worker thread. While they run, IsWorking and Problem report progress through the changed
 * callback. BackUp snapshots the message store into a temporary folder and writes the encrypted
 * file over the target. Restore only unpacks a backup into the staging folder, whose existence
 * makes RestorePending true. ApplyPendingRestore then has to run at the next launch, before the
 * database opens, to move the staged files into place.
 */
namespace Soltetor.Core.Chat;

/// <summary>
/// Makes encrypted backups of the message store and files, at most once a day, and stages a chosen backup
/// to be restored on the next launch.
/// </summary>
public sealed class BackupManager(string dataDir, Settings settings)
{
    public string? FilePath => settings.Get<string>("backup.file", null);
    public DateTimeOffset? LastBackup
    {
        // Stored as Unix milliseconds; 0, the default, means no backup has been made yet.
        get { long ms = settings.Get("backup.last", 0L); return ms > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null; }
    }
    public bool IncludeFiles => settings.Get("backup.files", true);
    public bool IsWorking { get; private set; }
    public string? Problem { get; private set; }

    /// <summary>Whether a backup is waiting for the next launch to restore.</summary>
    public bool RestorePending => Directory.Exists(RestoreFolder(dataDir));

    public void ChooseFile(string path) { settings.Set<string>("backup.file", path); Problem = null; }
    public void UseFiles(bool include) => settings.Set<bool>("backup.files", include);

    /// <summary>One backup a day.</summary>
    public bool IsDue() => FilePath != null && !IsWorking && DateTimeOffset.UtcNow - (LastBackup ?? DateTimeOffset.MinValue) > TimeSpan.FromDays(1);

    public async Task BackUp(Identity.Identity identity, MessageStore store, ContentStore content, string filesDir, Action changed)
    {
        // A second call while a backup is running returns without doing anything.
        if (IsWorking) return;
        string? target = FilePath;
        if (target is null) { Problem = "Choose where to keep backups first."; changed(); return; }
        IsWorking = true;
        Problem = null;
        changed();
        // A fresh temporary folder for each run; finally removes it whether or not the run
        // succeeds.
        string temp = Path.Combine(dataDir, "cache", $"backup-{Environment.TickCount64}");
        try
        {
            await Task.Run(() =>
            {
                Directory.CreateDirectory(temp);
                string snapshot = Path.Combine(temp, "messages.sqlite");
                // The backup reads this snapshot file rather than the live database file.
                store.Snapshot(snapshot);
                var entries = new List<(string Name, string Source)> { ("messages.sqlite", snapshot) };
                foreach (string name in new[] { "profile.json", "linked-devices.json" })
                    if (File.Exists(Path.Combine(filesDir, name))) entries.Add((name, Path.Combine(filesDir, name)));
                // With IncludeFiles off, the profile photo's file is still added; names that fail
                // Rules.IsValidHash are skipped either way.
                string? photo = new Identity.ProfileStore(filesDir).Load()?.Photo;
                string files = Path.Combine(filesDir, "Files");
                if (Directory.Exists(files))
                    foreach (string file in Directory.EnumerateFiles(files))
                    {
                        string name = Path.GetFileName(file);
                        if (!Rules.IsValidHash(name)) continue;
                        if (IncludeFiles || name == photo) entries.Add(("Files/" + name, file));
                    }
                // The file is written under a temporary name and moved over the target only when
                // complete, so a failed run leaves the previous backup in place.
                string partial = target + ".soltetor-tmp";
                using (var output = File.Create(partial)) Backup.Write(entries, identity.Seed, output);
                File.Move(partial, target, overwrite: true);
            });
            // Reached only after a successful write, so a failure leaves LastBackup unchanged.
            settings.Set<long>("backup.last", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }
        catch (Exception e)
        {
            CoreLog.W("SoltetorBackup", "Backup failed: " + e.GetType().Name + ": " + e.Message);
            Problem = "Backup didn't finish. Check there's space where the backup goes, then try again.";
        }
        finally
        {
            try { Directory.Delete(temp, true); } catch { }
            IsWorking = false;
            changed();
        }
    }

    public async Task Restore(string file, Identity.Identity identity, Action changed)
    {
        IsWorking = true;
        Problem = null;
        changed();
        string staging = RestoreFolder(dataDir);
        // On failure the staging folder is deleted, so nothing half-unpacked is applied at the
        // next launch. A CannotOpenException gets its own message, and any other error is reported
        // as not a backup.
        try
        {
            await Task.Run(() =>
            {
                // Any earlier staged restore is discarded, so only the latest chosen backup is
                // pending.
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
                Directory.CreateDirectory(staging);
                using var input = File.OpenRead(file);
                // A backup with no message database is rejected even when it decrypts.
                if (!Backup.Read(input, identity.Seed, staging).Contains("messages.sqlite")) throw new Backup.NotABackupException();
            });
        }
        catch (Backup.CannotOpenException) { TryDelete(staging); Problem = "This backup belongs to a different Soltetor ID, or it's damaged."; }
        catch (Exception) { TryDelete(staging); Problem = "That isn't a Soltetor backup."; }
        finally { IsWorking = false; changed(); }
    }

    private static void TryDelete(string dir) { try { Directory.Delete(dir, true); } catch { } }

    /// <summary>Replaces the target with a copy of the source, keeping the previous file as .bak. Where the
    /// platform can't replace in place, the old file is moved aside first, so nothing is deleted before its
    /// replacement is in place.</summary>
    public static void SwapIn(string source, string target)
    {
        // Copying to .new first leaves the source untouched. File.Replace then turns the old
        // target into .bak and the copy into the target, and only one .bak is kept.
        string copy = target + ".new";
        string saved = target + ".bak";
        File.Copy(source, copy, overwrite: true);
        if (File.Exists(target))
        {
            File.Delete(saved);
            try { File.Replace(copy, target, saved); }
            catch (PlatformNotSupportedException) { File.Move(target, saved); File.Move(copy, target); }
        }
        else
        {
            File.Move(copy, target);
        }
    }

    public static string RestoreFolder(string dataDir) => Path.Combine(dataDir, "soltetor.restore");

    /// <summary>Run before anything opens the database: moves a staged backup into place.</summary>
    public static void ApplyPendingRestore(string dataDir)
    {
        string staging = RestoreFolder(dataDir);
        string database = Path.Combine(staging, "messages.sqlite");
        // If nothing is staged, or the staging folder has no database, the folder is cleared and
        // nothing is replaced.
        if (!File.Exists(database)) { TryDelete(staging); return; }

        string real = Path.Combine(dataDir, "databases", "messages.sqlite");
        Directory.CreateDirectory(Path.GetDirectoryName(real)!);
        // Removes the old database's SQLite rollback journal, write-ahead log and shared-memory
        // files, which don't belong to the restored database.
        foreach (string suffix in new[] { "-journal", "-wal", "-shm" }) File.Delete(real + suffix);
        SwapIn(database, real);

        string files = Path.Combine(dataDir, "files");
        Directory.CreateDirectory(files);
        foreach (string name in new[] { "profile.json", "linked-devices.json" })
            if (File.Exists(Path.Combine(staging, name)))
                SwapIn(Path.Combine(staging, name), Path.Combine(files, name));
        string content = Path.Combine(files, "Files");
        Directory.CreateDirectory(content);
        // Content files are copied over by name and existing ones are kept, so files that aren't
        // in the backup remain.
        if (Directory.Exists(Path.Combine(staging, "Files")))
            foreach (string file in Directory.EnumerateFiles(Path.Combine(staging, "Files")))
                File.Copy(file, Path.Combine(content, Path.GetFileName(file)), overwrite: true);
        // Staging is removed only after every step succeeds, so an exception leaves it in place
        // and RestorePending stays true.
        TryDelete(staging);
    }
}
