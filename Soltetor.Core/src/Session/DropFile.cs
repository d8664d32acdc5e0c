using Soltetor.Core.Chat;

namespace Soltetor.Core.Session;

/// <summary>One file of a drop offer: its name, size, type and the sha256 that names its bytes.</summary>
public sealed record DropFile(string Name, long Size, string? Mime, string Sha256)
{
    /// <summary>The limits of a file offer: a name of 1 to 255 UTF-8 bytes, a size up to 100 GB, a valid hash.</summary>
    public bool IsValid =>
        Size is >= 0 and <= SessionMessage.MaxFileSize &&
        Rules.IsValidHash(Sha256) &&
        Name.Length > 0 &&
        System.Text.Encoding.UTF8.GetByteCount(Name) <= 255;

    /// <summary>The name may come from a peer, so it is sanitized as a file offer's is.</summary>
    public static DropFile Create(string name, long size, string? mime, string sha256) =>
        new(FileOffer.SanitizedName(name), size, mime, sha256);
}
