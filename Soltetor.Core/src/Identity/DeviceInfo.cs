/*
 * Gives this installation a lasting device id, kept in dataDir/device-id, and pairs it with the
 * caller's name. The JSON attributes require both "id" and "name" and reject any other property.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace Soltetor.Core.Identity;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DeviceInfo([property: JsonPropertyName("id"), JsonRequired] string Id,
    [property: JsonPropertyName("name"), JsonRequired] string Name)
{
    /// <summary>
    /// Accepts 1 to 32 characters, each an ASCII letter, digit, '-' or '_'.
    /// </summary>
    public static bool IsValidId(string s) => s.Length is >= 1 and <= 32 && s.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    public static DeviceInfo Current(string dataDir, string deviceName)
    {
        var file = Path.Combine(dataDir, "device-id");
        string? id = File.Exists(file) ? File.ReadAllText(file).Trim() : null;
        // A missing file or an id that fails IsValidId is replaced by one made from 16 random
        // bytes, and that id is saved for later runs.
        if (id is null || !IsValidId(id))
        {
            id = Enc.B64Url(Crypto.RandomBytes(16));
            Directory.CreateDirectory(dataDir);
            File.WriteAllText(file, id);
        }
        // Names longer than 64 UTF-16 characters are cut to their first 64.
        return new DeviceInfo(id, deviceName.Length > 64 ? deviceName[..64] : deviceName);
    }
}
