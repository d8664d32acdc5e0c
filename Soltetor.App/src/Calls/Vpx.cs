using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Soltetor.Core;
namespace Soltetor.App.Calls;
public static class Vpx
{
static bool? _loaded;
static nint _handle;
public static bool Load()
{
// The outcome of the first attempt, success or failure, is cached, so later calls never try again.
if (_loaded is { } done) return done;
try
{
// Unpacked from the app's own resources into the user's local app
// data. The vcruntime is only brought in when libvpx won't load on
// its own
string path = WriteOut("vpxmd.dll", hashed: true)
?? throw new FileNotFoundException("vpxmd.dll isn't in the app");
// First try libvpx on its own. If that fails, load the unpacked vcruntime and then load libvpx
// again. A second failure throws and lands in the catch below.
if (!NativeLibrary.TryLoad(path, out _handle))
{
if (WriteOut("vcruntime140.dll", hashed: false) is { } vcr)
NativeLibrary.TryLoad(vcr, out _);
_handle = NativeLibrary.Load(path);
}
// SIPSorceryMedia's binding asks for "vpxmd": hand it the copy loaded
// here, and leave every other library to the default search
NativeLibrary.SetDllImportResolver(typeof(SIPSorceryMedia.Encoders.VpxVideoEncoder).Assembly, (name, _, _) =>
name.StartsWith("vpxmd", StringComparison.OrdinalIgnoreCase) ? _handle : 0);
_loaded = true;
}
catch (Exception ex)
{
Log.Error("Calls", "libvpx couldn't load: video calls show no picture", ex);
_loaded = false;
}
return _loaded.Value;
}
// Keyed on the bytes: a new build gets a new name, an old one reuses
// the file instead of copying it again on every start
static string? WriteOut(string name, bool hashed)
{
using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Soltetor.App." + name);
if (stream == null) return null;
using var bytes = new MemoryStream();
stream.CopyTo(bytes);
var data = bytes.ToArray();
// The first 12 hex characters of the SHA-256 (48 bits), lowercased, so the file is named vpxmd-<12
// chars>.dll.
var key = Convert.ToHexString(SHA256.HashData(data))[..12].ToLowerInvariant();
// A folder of our own under the user's local app data: the hashed file
// carries its key in its name, the other one lives in a folder named
// after its key
var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Soltetor", "native");
if (!hashed) dir = Path.Combine(dir, key);
Directory.CreateDirectory(dir);
var path = Path.Combine(dir, hashed ? Path.GetFileNameWithoutExtension(name) + "-" + key + ".dll" : name);
// An existing file is reused only when its length matches. Any other file at that path is
// rewritten.
if (!File.Exists(path) || new FileInfo(path).Length != data.Length)
{
// Written beside the target and then moved, so a half-written file never sits under the final
// name.
var temp = path + ".tmp";
File.WriteAllBytes(temp, data);
File.Move(temp, path, overwrite: true);
}
return path;
}
}
