namespace Soltetor.Core.Chat;

/// <summary>
/// A reply's quote: the referenced message's <see cref="Id"/>, its <see cref="Author"/>
/// and a preview <see cref="Text"/>.
/// </summary>
public sealed record Quote(string Id, string Author, string Text)
{
    /// <summary>
    /// Rune cap applied by OneLine, below MaxPreviewLength.
    /// </summary>
    public const int PreviewLength = 120;

    /// <summary>
    /// The largest accepted preview length.
    /// </summary>
    public const int MaxPreviewLength = 200;

    /// <summary>The quote chip's text for a message or its attachment.</summary>
    public static string Preview(string text, FileAttachment? file)
    {
        if (file is not null)
        {
            // Voice notes are checked first because their MIME type could also match image or
            // video.
            if (file.IsVoiceNote) return "🎤 Voice message";
            // Captions are folded and truncated like message text; file names are shown as given.
            var caption = file.Caption is { } c ? OneLine(c) : null;
            if (file.IsImage) return "📷 " + (caption ?? "Photo");
            if (file.IsVideo) return "🎥 " + (caption ?? "Video");
            return "📎 " + file.Name;
        }
        return OneLine(text);
    }

    /// <summary>Folds line breaks into single spaces, so a multi-line message can't make the quote bar's caption wrap or clip.</summary>
    private static string OneLine(string text)
    {
        // CRLF is replaced first, so it becomes one space rather than two.
        var folded = text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
        // Counts Unicode scalars, so truncation never splits a surrogate pair.
        var runes = folded.EnumerateRunes().ToList();
        return runes.Count > PreviewLength ? string.Concat(runes.Take(PreviewLength).Select(r => r.ToString())) : folded;
    }
}
