using Soltetor.Core.Session;

namespace Soltetor.Core.Chat;

/// <summary>The type of a file, by its extension.</summary>
public static class MimeTypes
{
    static readonly Dictionary<string, string> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".png"] = "image/png", [".gif"] = "image/gif",
        [".webp"] = "image/webp", [".bmp"] = "image/bmp", [".heic"] = "image/heic", [".heif"] = "image/heif",
        [".tif"] = "image/tiff", [".tiff"] = "image/tiff", [".svg"] = "image/svg+xml", [".ico"] = "image/x-icon",
        [".mp4"] = "video/mp4", [".m4v"] = "video/x-m4v", [".mov"] = "video/quicktime", [".webm"] = "video/webm",
        [".mkv"] = "video/x-matroska", [".avi"] = "video/x-msvideo", [".wmv"] = "video/x-ms-wmv", [".3gp"] = "video/3gpp",
        [".mp3"] = "audio/mpeg", [".m4a"] = "audio/mp4", [".aac"] = "audio/aac", [".wav"] = "audio/wav",
        [".ogg"] = "audio/ogg", [".opus"] = "audio/opus", [".flac"] = "audio/flac",
        [".pdf"] = "application/pdf", [".txt"] = "text/plain", [".csv"] = "text/csv", [".html"] = "text/html",
        [".htm"] = "text/html", [".json"] = "application/json", [".xml"] = "application/xml",
        [".zip"] = "application/zip", [".7z"] = "application/x-7z-compressed", [".rar"] = "application/vnd.rar",
        [".doc"] = "application/msword", [".xls"] = "application/vnd.ms-excel", [".ppt"] = "application/vnd.ms-powerpoint",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        [".pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
    };

    /// <summary>Unknown extensions are plain bytes.</summary>
    public static string Of(string path) =>
        ByExtension.GetValueOrDefault(Path.GetExtension(path)) ?? "application/octet-stream";
}

/// <summary>Folders of the user's that files are saved into.</summary>
public static class KnownFolders
{
    public static string Downloads =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
}

/// <summary>Paths for untrusted file names that always stay inside the folder given.</summary>
public static class SafeNames
{
    /// <summary>The sanitized name inside <paramref name="folder"/>, or null where it would name anything else.</summary>
    public static string? PathIn(string folder, string name)
    {
        var clean = string.Join('_', Rules.SanitizedName(name).Split(Path.GetInvalidFileNameChars()));
        if (clean is "." or "..") return null;
        var path = Path.Combine(folder, clean);
        return Path.GetDirectoryName(Path.GetFullPath(path)) == Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder))
            ? path : null;
    }

    /// <summary>Like <see cref="PathIn"/>, with "name (2).ext" and so on where the name is taken.</summary>
    public static string? FreePathIn(string folder, string name, Func<string, bool> exists) =>
        PathIn(folder, name) is { } path
            ? PathIn(folder, DropNames.Free(Path.GetFileName(path), n => exists(Path.Combine(folder, n))))
            : null;
}

/// <summary>A file copy that tells how far it got and can be stopped.</summary>
public static class FileCopy
{
    /// <summary>Copies <paramref name="src"/> to a new <paramref name="dst"/>, reporting 0…1; a copy that fails or is
    /// cancelled leaves nothing behind.</summary>
    public static void Copy(string src, string dst, Action<double>? progress = null, CancellationToken ct = default)
    {
        using var input = File.OpenRead(src);
        // CreateNew: a file already there is never written over, nor removed below.
        var output = new FileStream(dst, FileMode.CreateNew, FileAccess.Write);
        try
        {
            using (output)
            {
                var buffer = new byte[1 << 20];
                long done = 0, total = Math.Max(1, input.Length);
                int n;
                while ((n = input.Read(buffer)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, n);
                    done += n;
                    progress?.Invoke((double)done / total);
                }
            }
            progress?.Invoke(1);
        }
        catch
        {
            try { File.Delete(dst); } catch { }
            throw;
        }
    }
}
