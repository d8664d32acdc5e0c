using System.Text;

namespace Soltetor.Core.Chat;

/// <summary>
/// Finds messages by fragment, with case and diacritics folded away.
/// </summary>
/// <remarks>
/// This folds what is already in memory. Fields are matched one by one rather than concatenated, so
/// a fragment never spans two of them.
/// </remarks>
public static class ChatSearch
{
    /// <summary>Lowercases and removes combining marks, so one form of the text matches another.</summary>
    public static string Fold(string text)
    {
        // Compatibility decomposition also splits ligatures and full-width forms, so they match
        // their plain letters after folding.
        var decomposed = text.Normalize(NormalizationForm.FormKD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
        {
            // Only non-spacing marks are dropped; spacing and enclosing marks stay in the text.
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                sb.Append(ch);
            }
        }
        // Recomposing before lowercasing keeps the folded query and the folded text in one form,
        // so the ordinal comparison below is exact.
        return sb.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }

    /// <summary>True when the query appears in any of the given texts, folded.</summary>
    /// <remarks>An empty or blank query matches nothing rather than everything.</remarks>
    public static bool Matches(string query, string? text, string? quote = null, string? fileName = null)
    {
        // The query is trimmed but the texts are not, so a query with surrounding spaces still
        // matches inside a word.
        var q = Fold(query.Trim());
        if (q.Length == 0)
        {
            return false;
        }
        // Fields are tested one by one, so a match never joins the end of the text to the start of
        // the quote.
        return new[] { text, quote, fileName }
            .Any(s => s is not null && Fold(s).Contains(q, StringComparison.Ordinal));
    }

    /// <summary>Whether a stored message answers a query: its text, its file caption and name, or its reply's quote.</summary>
    public static bool Matches(string query, StoredMessage m) =>
        !m.IsDeleted && !m.IsEvent && Matches(query, m.File is null ? m.Text : m.File.Caption ?? "", m.Reply?.Text, m.File?.Name);

    /// <summary>The ids that match, in the order given.</summary>
    public static List<string> Results(string query, IEnumerable<StoredMessage> messages) =>
        query.Trim().Length == 0 ? [] : [.. messages.Where(m => Matches(query, m)).Select(m => m.Id)];
}
