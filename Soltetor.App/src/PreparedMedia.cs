using Soltetor.Core.Chat;

namespace Soltetor.App;

/// <summary>A picked file made ready to send (<see cref="MediaPrep.PrepareAsync"/>). A re-encoded copy is a temporary
/// file, to be deleted once it is sent.</summary>
public sealed class PreparedMedia(string path, string name, string mime, MediaInfo? media, bool reencoded = false)
{
    public string Path { get; } = path;
    public string Name { get; } = name;
    public string Mime { get; } = mime;
    public MediaInfo? Media { get; } = media;
    public bool IsTemporary { get; } = reencoded;
}
