using System.Security.Cryptography;
using System.Text;

namespace Soltetor.App;

/// <summary>
/// The names of the mutex that marks the running copy and of the event that wakes it. Both are made from the data
/// directory, so a copy with a directory of its own never meets this one.
/// </summary>
public static class SingleInstance
{
    public static string MutexName(string dataDir) => @"Local\Soltetor-" + Key(dataDir);

    public static string ShowEventName(string dataDir) => @"Local\Soltetor-show-" + Key(dataDir);

    // Windows paths ignore case and a trailing separator, so neither changes the name.
    private static string Key(string dataDir) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataDir)).ToUpperInvariant())))[..32];
}
