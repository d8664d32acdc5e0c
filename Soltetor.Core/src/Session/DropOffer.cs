/*
 * Models a multi-file drop offer and decides which inbound messages a session admits. Decode
 * parses a JSON body that holds either a "files" array or a single file's fields at the top level,
 * builds the record and throws unless IsValid holds. Encode writes the array shape behind a fixed
 * leading byte. DropGate admits file requests, chunks and completions only when their sha256 is in
 * the set passed in.
 */
using Soltetor.Core.Identity;

namespace Soltetor.Core.Session;

/// <summary>
/// A file drop: up to 100 files sent as metadata, each identified by its own sha256.
/// </summary>
public sealed record DropOffer(string Id, string From, IReadOnlyList<DropFile> Files)
{
    public const int MaxFiles = 100;

    /// <summary>
    /// Sums the declared sizes. An empty list gives 0.
    /// </summary>
    public long TotalSize => Files.Sum(f => f.Size);

    /// <summary>
    /// The sha256 check compares the distinct count with the file count. For example, three files
    /// where two share a hash give 2 ≠ 3 and fail. From must equal its validated form, so any name
    /// the validator would change is refused.
    /// </summary>
    public bool IsValid =>
        SessionMessage.IsValidMessageId(Id) &&
        Profile.ValidatedName(From) == From &&
        Files.Count is >= 1 and <= MaxFiles &&
        Files.All(f => f.IsValid) &&
        Files.Select(f => f.Sha256).Distinct().Count() == Files.Count;

    /// <summary>
    /// Files is compared element by element rather than by reference, so two separately decoded
    /// copies of one drop are equal. The hash uses only Id, which stays consistent because equal
    /// offers share an Id.
    /// </summary>
    public bool Equals(DropOffer? other) =>
        other is not null && Id == other.Id && From == other.From && Files.SequenceEqual(other.Files);

    public override int GetHashCode() => Id.GetHashCode();

    internal byte[] Encode()
    {
        var files = string.Join(",", Files.Select(f => new JsonOut()
            .Str("name", f.Name)
            .Num("size", f.Size)
            .Str("mime", f.Mime)
            .Str("sha256", f.Sha256)
            .ToString()));
        // head[..^1] drops the head object's closing brace so "files" is spliced in as a further
        // member. For example, {"id":"a","from":"b"} becomes {"id":"a","from":"b","files":[...]}.
        var head = new JsonOut().Str("id", Id).Str("from", From).ToString();
        return Enc.Concat(
            [49],
            Enc.Utf8(head[..^1] + ",\"files\":[" + files + "]}"));
    }

    internal static DropOffer Decode(string body)
    {
        var json = JsonIn.Parse(body);
        var id = json.Str("id");
        var from = json.Str("from");
        List<DropFile> files;
        if (json.OptAny("files") is { } list)
        {
            // A "files" member that is present but not an array is rejected rather than falling
            // back to the single-file shape.
            if (list.ValueKind != System.Text.Json.JsonValueKind.Array) throw new System.IO.IOException("Invalid drop");
            files = list.EnumerateArray().Select(e =>
            {
                if (e.ValueKind != System.Text.Json.JsonValueKind.Object) throw new System.IO.IOException("Invalid drop file");
                var f = JsonIn.Of(e);
                return DropFile.Create(f.Str("name"), f.Long("size"), f.OptStr("mime"), f.Str("sha256"));
            }).ToList();
        }
        else
        {
            // A single-file sender's metadata shape becomes a one-file drop.
            files = [DropFile.Create(json.Str("name"), json.Long("size"),
                json.OptStr("mime"), json.Str("sha256"))];
        }
        var offer = new DropOffer(id, from, files);
        // Structural checks run on the built record, so an invalid drop surfaces as the same
        // IOException as a parse failure.
        return offer.IsValid ? offer : throw new System.IO.IOException("Invalid drop");
    }
}

/// <summary>Which received messages may enter a session's inbound window.</summary>
public static class DropGate
{
    /// <summary>Drop, answer, ping, profile, info and chat messages pass; text, contacts and locations only outside a group; file messages only for a sha256 of the drop.</summary>
    public static bool Allows(SessionMessage message, IReadOnlySet<string> dropFiles) => message switch
    {
        SessionMessage.Drop or SessionMessage.DropAnswer or SessionMessage.Ping or SessionMessage.Profile
            or SessionMessage.Info or SessionMessage.ChatRequest or SessionMessage.ChatAccept
            or SessionMessage.ChatDecline => true,
        SessionMessage.Text t => t.Group is null,
        SessionMessage.Contact c => c.Group is null,
        SessionMessage.Location l => l.Group is null,
        SessionMessage.FileRequest r => dropFiles.Contains(r.Sha256),
        SessionMessage.FileChunk x => dropFiles.Contains(x.Sha256),
        SessionMessage.FileDone d => dropFiles.Contains(d.Sha256),
        _ => false,
    };
}
