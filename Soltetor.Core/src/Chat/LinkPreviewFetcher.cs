using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Soltetor.Core.Chat;

/// <summary>
/// Reads a linked page for its <see cref="LinkPreview"/>: the title, the line about it and its
/// image, from the page's og: tags, else its &lt;title&gt; and description.
/// </summary>
public static class LinkPreviewFetcher
{
    const int MaxPageBytes = 512 * 1024;
    const int MaxImageDownload = 5 * 1024 * 1024;

    static readonly HttpClient Http = MakeClient();

    /// <summary>Shrinks a page's image to fit <see cref="LinkPreview.MaxImageBytes"/>; set by the app. Without it only
    /// images already that small are kept.</summary>
    public static Func<byte[], byte[]?>? Thumbnailer { get; set; }

    static HttpClient MakeClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (compatible; Soltetor link preview)");
        return client;
    }

    /// <summary>The first https address in the text, without the punctuation that ends a sentence around it.</summary>
    public static string? FirstLink(string text)
    {
        var m = Regex.Match(text, @"https://[^\s<>""]+", RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        var url = m.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '}', '\'', '"', '»');
        return Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Host.Length > 0 ? url : null;
    }

    /// <summary>The preview of the page at <paramref name="url"/>, or null where there is none to show or it can't be read.</summary>
    public static async Task<LinkPreview?> PreviewAsync(string url)
    {
        try
        {
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode
                || response.Content.Headers.ContentType?.MediaType?.Contains("html", StringComparison.OrdinalIgnoreCase) != true)
                return null;
            var html = Encoding.UTF8.GetString(await Read(response, MaxPageBytes));
            var meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match tag in Regex.Matches(html, @"<meta\s[^>]*>", RegexOptions.IgnoreCase))
            {
                var key = Attribute(tag.Value, "property") ?? Attribute(tag.Value, "name");
                if (key != null && Attribute(tag.Value, "content") is { } content) meta.TryAdd(key, content);
            }
            var title = meta.GetValueOrDefault("og:title")
                ?? (Regex.Match(html, @"<title[^>]*>([^<]*)</title>", RegexOptions.IgnoreCase) is { Success: true } t
                    ? t.Groups[1].Value : null);
            var summary = meta.GetValueOrDefault("og:description") ?? meta.GetValueOrDefault("description");
            byte[]? image = null;
            if (meta.GetValueOrDefault("og:image") is { } src && Uri.TryCreate(new Uri(url), Clean(src), out var at)
                && at.Scheme == Uri.UriSchemeHttps)
                image = await Image(at);
            var preview = LinkPreview.Make(url, Clean(title ?? ""), Clean(summary ?? ""), image);
            return preview.IsValid(url) ? preview : null;
        }
        catch (Exception e)
        {
            CoreLog.I("LinkPreview", "No preview for a link: " + e.Message);
            return null;
        }
    }

    static async Task<byte[]?> Image(Uri at)
    {
        try
        {
            using var response = await Http.GetAsync(at, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode) return null;
            var bytes = await Read(response, MaxImageDownload);
            return bytes.Length <= LinkPreview.MaxImageBytes ? bytes : Thumbnailer?.Invoke(bytes);
        }
        catch { return null; }
    }

    // At most max bytes of the body; the rest is never downloaded.
    static async Task<byte[]> Read(HttpResponseMessage response, int max)
    {
        await using var stream = await response.Content.ReadAsStreamAsync();
        var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int n;
        while (buffer.Length < max && (n = await stream.ReadAsync(chunk.AsMemory(0, (int)Math.Min(chunk.Length, max - buffer.Length)))) > 0)
            buffer.Write(chunk, 0, n);
        return buffer.ToArray();
    }

    static string? Attribute(string tag, string name) =>
        Regex.Match(tag, @"\b" + name + @"\s*=\s*(?:""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase) is { Success: true } m
            ? m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value
            : null;

    // Entities decoded and runs of white space made one space.
    static string Clean(string s) => Regex.Replace(WebUtility.HtmlDecode(s), @"\s+", " ").Trim();
}
