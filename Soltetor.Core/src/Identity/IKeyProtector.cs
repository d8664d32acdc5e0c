namespace Soltetor.Core.Identity;

/// <summary>
/// How a key's bytes are held depends on what the platform offers.
/// </summary>
public interface IKeyProtector
{
    /// <summary>
    /// Names which protection was used, so sealed bytes are unsealed the same way.
    /// </summary>
    string Tag { get; }
    byte[] Protect(byte[] secret);
    byte[] Unprotect(byte[] sealedBytes);
}
