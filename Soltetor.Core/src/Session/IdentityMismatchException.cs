using System.IO;

namespace Soltetor.Core.Session;

/// <summary>The peer did not present the expected identity.</summary>
public sealed class IdentityMismatchException : IOException
{
    /// <summary>
    /// Derives from IOException, so catch blocks for I/O failures also catch it.
    /// </summary>
    public IdentityMismatchException()
        : base("Peer identity mismatch")
    {
    }
}
