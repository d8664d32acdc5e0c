using System.Globalization;

namespace Soltetor.Core.Session;

/// <summary>Collision-free filenames and labels for drop-offer rows.</summary>
public static class DropNames
{
    /// <summary>The sanitized name itself, else "base (2).ext", "base (3).ext" and so on.</summary>
    public static string Free(string name, Func<string, bool> taken)
    {
        // The sanitized name is used even when it is free, so the result never carries the raw
        // name.
        var resolved = FileOffer.SanitizedName(name);
        if (!taken(resolved)) return resolved;
        var dot = resolved.LastIndexOf('.');
        // A dot at index 0 is not an extension, so ".bashrc" becomes ".bashrc (2)" and not "
        // (2).bashrc".
        var (baseName, ext) = dot > 0 ? (resolved[..dot], resolved[dot..]) : (resolved, "");
        // This loop has no upper bound and only ends when taken returns false for some candidate.
        for (var n = 2; ; n++)
        {
            var candidate = $"{baseName} ({n}){ext}";
            if (!taken(candidate)) return candidate;
        }
    }

    /// <summary>"plan.pdf (1.2 MB)" / "3 files (2.4 MB)" — the received notification title.</summary>
    public static string Summary(DropOffer offer)
    {
        // The size is the sum over all files, so a multi-file title shows the whole drop, not one
        // file.
        var total = HumanSize(offer.TotalSize);
        return offer.Files.Count == 1
            ? $"{offer.Files[0].Name} ({total})"
            : $"{offer.Files.Count} files ({total})";
    }

    /// <summary>Base-10 units: 512 bytes, 4 KB, 1.2 MB, 4.2 GB.</summary>
    public static string HumanSize(long bytes) => bytes switch
    {
        >= 1_000_000_000 => (bytes / 1e9).ToString("0.0", CultureInfo.InvariantCulture) + " GB",
        >= 1_000_000 => (bytes / 1e6).ToString("0.0", CultureInfo.InvariantCulture) + " MB",
        >= 1_000 => (bytes / 1e3).ToString("0", CultureInfo.InvariantCulture) + " KB",
        _ => $"{bytes} bytes",
    };
}
