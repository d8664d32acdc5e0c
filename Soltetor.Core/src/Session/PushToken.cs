namespace Soltetor.Core.Session;

/// <summary>
/// A deferred-wake hint for a contact's profile: which platform and bundle
/// environment to wake them in, and the token itself. APNs tokens are bare hex;
/// FCM tokens are ASCII letters and digits plus "_:-".
/// </summary>
public sealed record PushToken(string P, string T, string Env)
{
    /// <summary>
    /// Any Env other than "prod" or "dev", or any platform other than apns or fcm, makes the token
    /// invalid.
    /// </summary>
    public bool IsValid => Env is "prod" or "dev" && P switch
    {
        "apns" => T.Length is >= 64 and <= 200 && T.All(Uri.IsHexDigit),
        "fcm" => T.Length is >= 20 and <= 512 && T.All(c => char.IsAsciiLetterOrDigit(c) || "_:-".Contains(c)),
        _ => false,
    };
}
