using Soltetor.Core.Session;

namespace Soltetor.Core.Chat;

public sealed partial class ChatService : IDisposable
{
    /// Queues a text message behind whatever is already being sent. A link
    /// preview is attached when previews are on and the fetched preview
    /// still matches the text.
    private void QueueText(ChatTarget target, string trimmed, StoredMessage? replyTo)
    {
        // The quote is taken now, so later edits to the replied-to message don't change what is
        // sent.
        var quote = replyTo is null ? null : QuoteOf(replyTo);
        var previous = _sending;
        _sending = SendTextAsync();

        async Task SendTextAsync()
        {
            LinkPreview? preview = null;
            if (LinkPreviewsEnabled && LinkPreviewFetcher.FirstLink(trimmed) is { } url)
            {
                var fetched = await PreviewTask(url);
                // The preview is dropped unless it still matches the text, so a stale or failed
                // fetch sends plain text.
                preview = fetched != null && fetched.IsValid(trimmed) ? fetched : null;
            }
            // Waiting for the previous send only after the preview fetch lets fetches overlap
            // while saves stay in queue order; its failure is ignored so one bad item doesn't stop
            // the rest.
            try { await previous; } catch { }
            Save(target, Guid.NewGuid().ToString(), trimmed, null, quote, false, preview, null);
        }
    }

    /// Imports a file off the calling thread and saves it as a message.
    private async Task AttachFileAsync(ChatTarget target, string path)
    {
        FileAttachment attachment;
        try
        {
            attachment = await Task.Run(() => ImportFile(path));
        }
        catch (Exception ex)
        {
            CoreLog.E(Tag, "Couldn't add file", ex);
            return;
        }
        Save(target, Guid.NewGuid().ToString(), attachment.Name, attachment, null, false, null, null);
    }

    /// Queues a media item behind whatever is already being sent. Files in
    /// `deleteAfter` are removed once the item has had its turn, whether or
    /// not the import worked.
    private void QueueMedia(ChatTarget target, MediaItem item, Album? album, IReadOnlyCollection<string>? deleteAfter)
    {
        var previous = _sending;
        _sending = SendMediaAsync();

        async Task SendMediaAsync()
        {
            FileAttachment? attachment = null;
            try
            {
                var media = (item.Media ?? new MediaInfo(null, null, null, null, null, null)) with { Album = album };
                attachment = await Task.Run(() =>
                {
                    using var stream = File.OpenRead(item.Path);
                    var (sha256, size) = Content.Import(stream);
                    return new FileAttachment(sha256, FileOffer.SanitizedName(item.Name), size, item.Mime, null, media.Cleaned(item.Mime));
                });
            }
            catch (Exception ex)
            {
                CoreLog.E(Tag, "Couldn't add file", ex);
            }
            // The import runs before waiting, in parallel with earlier items, but the save still
            // waits its turn.
            try { await previous; } catch { }
            // Temporary files are deleted even when the import failed, and only after the previous
            // item finished.
            foreach (var path in deleteAfter ?? Array.Empty<string>())
            {
                try { File.Delete(path); } catch { }
            }
            if (attachment == null) return;
            // Index is zero-based; an index of 0 with a count of 3 reads "album 1 of 3".
            var albumNote = album == null ? "" : $" (album {album.Index + 1} of {album.Count})";
            Trace($"prepared {Short(attachment.Sha256)} {attachment.Size / 1024} KB{albumNote}");
            Save(target, Guid.NewGuid().ToString(), attachment.Name, attachment, null, false, null, null);
        }
    }

    /// Hashes at most 100 dropped paths. Paths that can't be read are
    /// skipped, and files with the same content are kept once.
    private static List<(DropFile Drop, string Path)> HashDropPaths(IReadOnlyList<string> paths) =>
        paths.Take(100)
            .Select(path =>
            {
                // Unreadable paths become a default tuple with a null Drop and are filtered out
                // next.
                try { return (Drop: Hash(path), Path: path); }
                catch { return default((DropFile Drop, string Path)); }
            })
            .Where(f => f.Drop != null)
            .DistinctBy(f => f.Drop.Sha256)
            .ToList();
}
