using System.Text.Json;
using Soltetor.Core.Session;

namespace Soltetor.Core.Internet;

/// <summary>Remembers when a relay server refused a login, so it is not tried again too soon.</summary>
public static class TurnLimit
{
    /// <summary>How long a refusal is remembered.</summary>
    public const long KeepMs = 60L * 60_000;

    /// <summary>The note a server gives when it refuses a login.</summary>
    public const string Note = "Try again later";

    /// <summary>Whether a login is still held back: it was refused, and that was less than
    /// <see cref="KeepMs"/> before <paramref name="now"/>.</summary>
    public static bool IsLimited(long? limitedAt, long now)
        => limitedAt is { } at && now - at < KeepMs;
}
