namespace Soltetor.Core.Chat;

/// <summary>Which of the ten stable per-peer colours a displayed name gets.</summary>
public static class AvatarColor
{
    // The ten stable per-peer colours, for light and dark themes.
    public static readonly string[] Light = { "#1E8E3E", "#D9480F", "#C2185B", "#00838F", "#7B1FA2", "#B7791F", "#D32F2F", "#1565C0", "#558B2F", "#5E35B1" };
    public static readonly string[] Dark = { "#5BD47A", "#FF8A50", "#FF6FA5", "#4DD0E1", "#CE7BEA", "#FFC94D", "#FF6B6B", "#6EA8FF", "#A5D86B", "#9F8CFF" };

    /// <summary>Java's String.hashCode: 32-bit wrapping arithmetic, so the result may be negative.</summary>
    public static int JavaHash(string s)
    {
        int value = 0;
        // int arithmetic wraps on overflow unless the code runs checked, which is the Java
        // behaviour this matches. It hashes UTF-16 code units, as Java does.
        foreach (char c in s) value = 31 * value + c;
        return value;
    }

    /// <summary>Index 0–9 over the trimmed, lower-cased name, never negative.</summary>
    public static int Index(string? name)
    {
        string stable = (name ?? "").Trim().ToLowerInvariant();
        // C#'s % keeps the sign of the dividend. For example, a hash of −13 gives −3, then (−3 +
        // 10) % 10 = 7.
        return ((JavaHash(stable) % 10) + 10) % 10;
    }
}
