using Soltetor.Core.Identity;
using System.Security.Cryptography;

namespace Soltetor.App;

/// <summary>
/// Seals private keys under the signed-in Windows user's DPAPI master key.
///
/// Deliberately *not* Windows Hello protection: the Windows client must
/// be able to open, sign in and sign out without Windows Hello ever showing up.
/// Running as the user is the defence here, with the entropy as a second
/// barrier so a sealed blob is useless to anything but Soltetor.
/// </summary>
public sealed class DpapiProtector : IKeyProtector
{
    /// <summary>Application entropy, part of the sealed form.</summary>
    static readonly byte[] Entropy = "Soltetor identity v0"u8.ToArray();

    /// <summary>
    /// The tag identifies blobs sealed this way; changing it or the entropy leaves existing sealed
    /// keys unreadable.
    /// </summary>
    public string Tag => "KDP1";

    /// <summary>
    /// CurrentUser scope means only the same Windows user account can unseal; another user, or the
    /// same key under different entropy, fails in Unprotect.
    /// </summary>
    public byte[] Protect(byte[] secret) =>
        ProtectedData.Protect(secret, Entropy, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] sealedBytes) =>
        ProtectedData.Unprotect(sealedBytes, Entropy, DataProtectionScope.CurrentUser);
}
