using System.Text.Json;
using System.Text.Json.Serialization;
using Soltetor.Core.Chat;
using MediaCore = Soltetor.Core.Chat.MediaInfo;

namespace Soltetor.Core.Group;

/// Reads and writes a folder op as its own JSON object.
internal sealed class FolderOpConverter : JsonConverter<FolderOp>
{
    public override FolderOp Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The parsed document is disposed when Read returns, so FromJson must finish with the
        // element here and keep nothing that points into it.
        using var doc = JsonDocument.ParseValue(ref reader);
        return FolderOp.FromJson(doc.RootElement);
    }

    /// <summary>
    /// The op writes its own JSON, so the serializer runs no check on it; ToJson has to produce one
    /// complete, valid value.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, FolderOp value, JsonSerializerOptions options) =>
        writer.WriteRawValue(value.ToJson(), skipInputValidation: true);
}

/// A folder a member made: a folder op on a path.
public sealed record FolderDir(FolderOp Op)
{
    public string Id => Op.Id;
    /// The directory's path — "" for the shared root.
    public string Path => Op.Dir ?? "";
}

/// The current file at a path — its add op and the attachment it carries.
public sealed record FolderFile(FolderOp Op, FileAttachment File)
{
    public string Id => Op.Id;
    /// The file's directory.
    public string Dir => Op.Dir;
    public string Path => Op.Path;
    public string AddedBy => Op.By!;
    public long AddedAt => Op.Ts;
    /// Whether this file was put over an older one.
    public bool IsUpdate => Op.Ref is not null;
}

/// The folder's arithmetic over the op log.
public static class Folder
{
    public const int MaxDepth = 16;
    /// The longest path in UTF-8 bytes.
    public const int MaxDirBytes = 1024;

    /// Whether a path is a valid folder directory: segments joined by "/", each a sanitized name, with at most MaxDepth segments
    /// and at most MaxDirBytes in all — empty, blank and dot-leading segments denied.
    /// A stored folder may carry a name an older sender allowed, so `stored` validates more loosely.
    public static bool IsValidDir(string dir, bool stored = false)
    {
        // The byte limit is counted in UTF-8, so a path of many non-ASCII characters is refused
        // well before it reaches 1024 characters.
        if (dir.Length == 0 || Rules.Utf8Length(dir) > MaxDirBytes) return false;
        // A leading, trailing or doubled "/" produces an empty segment, and the whitespace test
        // below rejects it.
        var parts = dir.Split('/');
        return parts.Length <= MaxDepth
            && parts.All(p => !string.IsNullOrWhiteSpace(p) && !p.StartsWith('.')
                && (stored ? Rules.IsAcceptedStoredName(p) : Rules.SanitizedName(p) == p));
    }

    /// A directory and a leaf name joined into a path; with no directory the name sits in the root.
    public static string Path(string dir, string name) => !string.IsNullOrEmpty(dir) ? dir + "/" + name : name;

    /// The directory and sanitized leaf name of a path; null when there's no valid leaf.
    public static (string? Dir, string Name)? Split(string path)
    {
        var at = path.LastIndexOf('/');
        if (at < 0)
            return path.Length > 0 && Rules.SanitizedName(path) == path ? (null, path) : null;
        // With "a/b/c.txt" the directory is "a/b" and the name is "c.txt". A trailing slash leaves
        // an empty name, and the path is then refused.
        var (dir, name) = (path[..at], path[(at + 1)..]);
        return name.Length > 0 && Rules.SanitizedName(name) == name && IsValidDir(dir) ? (dir, name) : null;
    }

    /// The subfolders and files directly under one directory, subfolders named only deeper down included.
    public static (List<string> Dirs, List<FolderFile> Files) Listing(
        IEnumerable<FolderFile> files, string? dir, IEnumerable<FolderDir>? made = null)
    {
        var all = files.ToList();
        // A null directory means the root, so every path qualifies and its first segment becomes a
        // subfolder name.
        var prefix = dir == null ? "" : dir + "/";
        // Names that differ only in case count as one subfolder, and the first spelling seen is
        // the one kept.
        var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in all.Select(f => f.Dir).OfType<string>().Concat((made ?? Enumerable.Empty<FolderDir>()).Select(d => d.Path)))
            if (path.StartsWith(prefix, StringComparison.Ordinal))
            {
                var rest = path[prefix.Length..];
                var i = rest.IndexOf('/');
                set.Add(i < 0 ? rest : rest[..i]);
            }
        // Files are matched to the directory exactly, while subfolder prefixes are matched
        // ordinally, so "Docs" and "docs" are folded only in the subfolder list.
        return (set.ToList(), all.Where(f => f.Dir == dir).ToList());
    }

    /// A move is an add that names an add already in the log (Ref) with the same content at a different path.
    public static bool IsMove(FolderOp op, IEnumerable<FolderOp> ops) =>
        op.Op == "add" && op.Ref != null
        && ops.FirstOrDefault(o => o.Id == op.Ref) is { } old
        && old.Sha256 == op.Sha256 && old.Path != op.Path;

    /// The folder's current files: each add op that no other op points at (Ref), newest first. The rest are its history.
    public static List<FolderFile> Files(IEnumerable<FolderOp> ops)
    {
        var all = ops.ToList();
        // Any op that names another through Ref hides it, whatever kind that op is, so an update,
        // a move and a remove all take the older op out of the current set.
        var refs = all.Select(o => o.Ref).OfType<string>().ToHashSet();
        return all.Where(o => o.Op == "add" && !refs.Contains(o.Id))
            .Select(o => o.File is { } f ? new FolderFile(o, f) : null).OfType<FolderFile>()
            .OrderByDescending(f => f.Op.Ts).ThenByDescending(f => f.Op.Id, StringComparer.Ordinal).ToList();
    }

    /// The subfolders someone made and nothing removed (folder ops not pointed at by another op).
    public static List<FolderDir> Folders(IEnumerable<FolderOp> ops)
    {
        var all = ops.ToList();
        var refs = all.Select(o => o.Ref).OfType<string>().ToHashSet();
        return all.Where(o => o.Op == "folder" && !refs.Contains(o.Id) && o.Dir != null)
            .Select(o => new FolderDir(o)).ToList();
    }

    /// Every directory that exists — a file's, any subfolder's, and every directory on the way — so a
    /// path nothing marks still reads as one.
    public static HashSet<string> AllDirs(IEnumerable<FolderFile> files, IEnumerable<FolderDir> folders)
    {
        var set = new HashSet<string>();
        foreach (var path in files.Select(f => f.Dir).OfType<string>().Concat(folders.Select(d => d.Path)))
            for (var d = path; d.Length > 0 && set.Add(d); d = d.Contains('/') ? d[..d.LastIndexOf('/')] : "") { }
        return set;
    }

    /// Whether `path` is `dir` or inside it.
    public static bool IsInside(string path, string dir) => path == dir || path.StartsWith(dir + "/", StringComparison.Ordinal);

    /// An inventory of folder op ids: how many, and a commitment to them — the first 16 bytes of SHA-256 over the ids
    /// sorted ordinally and joined by "\n".
    public static (int Count, string Digest) Have(IEnumerable<string> ids)
    {
        // The count includes duplicate ids, and duplicates also appear in the joined text, so two
        // lists hold the same digest only when they agree in their duplicates too.
        var all = ids.ToList();
        var bytes = Crypto.Sha256(Enc.Utf8(string.Join("\n", all.Order(StringComparer.Ordinal))));
        return (all.Count, Enc.Hex(bytes[..16]));
    }

    /// Split folder ops into pages that each fit the budget.
    public static List<List<FolderOp>> Pages(IEnumerable<FolderOp> ops, int budget = 60_000)
    {
        var pages = new List<List<FolderOp>>();
        var page = new List<FolderOp>();
        var size = 0;
        foreach (var op in ops)
        {
            // Cost is the JSON length in characters plus one for a separator, so budget is
            // measured in UTF-16 characters rather than bytes.
            var cost = op.ToJson().Length + 1;
            // A page is never left empty, so an op larger than the budget gets a page to itself
            // instead of being dropped.
            if (page.Count > 0 && size + cost > budget) { pages.Add(page); page = new(); size = 0; }
            page.Add(op); size += cost;
        }
        if (page.Count > 0) pages.Add(page);
        return pages;
    }

    /// The plain line the timeline shows for a folder op — e.g. "… renamed budget.xlsx to budget-final.xlsx".
    public static string Event(FolderOp op, IReadOnlyList<FolderOp> ops, string author)
    {
        var old = ops.FirstOrDefault(o => o.Id == op.Ref);
        // IsMove checks that old exists, which makes the null-forgiving use safe at this point.
        if (IsMove(op, ops)) return author + " " + MoveDescription(old!, op);
        if (op.Op == "add" && op.Ref != null) return author + " updated " + (op.Name ?? "a file") + " in the folder";
        if (op.Op == "add") return author + " added " + (op.Name ?? "a file") + " to " + (op.Dir ?? "the folder");
        if (op.Op == "folder") return author + " made the folder " + op.Dir;
        // Any op that is not an add or a folder op is treated as a removal of the op it
        // references.
        return old?.Op == "folder"
            ? author + " removed the folder " + old.Dir
            : author + " removed " + (old?.Name ?? "a file") + " from the folder";
    }

    /// "renamed", "moved", or either at once — how one path relates to its old one.
    private static string MoveDescription(FolderOp old, FolderOp @new)
    {
        var name = old.Name ?? "a file";
        var to = @new.Name ?? "a file";
        if (old.Dir == @new.Dir) return "renamed " + name + " to " + to;
        // When the name is unchanged and the new directory is null, the file has gone up to the
        // root, and the next line describes that case as "out of" the old directory.
        if (name == to && @new.Dir != null) return "moved " + name + " to " + @new.Dir;
        return name == to ? "moved " + name + " out of " + (old.Dir ?? "its folder") : "moved " + name + " to " + @new.Path;
    }
}
