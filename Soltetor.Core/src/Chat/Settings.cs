using System.Text.Json;

namespace Soltetor.Core.Chat;

/// <summary>A small JSON file in the app folder. Read when it's opened and written at once, so a setting you
/// change survives quitting.</summary>
public sealed class Settings
{
    private readonly string _file;
    private readonly Dictionary<string, JsonElement> _values;

    /// <summary>
    /// One instance per path. The lock in Open guards this cache, and each instance locks its own
    /// values.
    /// </summary>
    private static readonly Dictionary<string, Settings> Instances = [];

    private Settings(string file)
    {
        _file = file;
        string? text = null;
        try { if (File.Exists(file)) text = File.ReadAllText(file); }
        catch (Exception e) { CoreLog.W("SoltetorSettings", "Couldn't read settings: " + e.Message); }
        try
        {
            _values = text is null
                ? []
                : JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(text) ?? [];
        }
        catch (Exception e)
        {
            // Start from nothing, but keep a copy the app won't overwrite, so nothing is lost in silence.
            _values = [];
            CoreLog.W("SoltetorSettings", "settings.json is unreadable; keeping a .corrupt copy: " + e.Message);
            // A failed copy is ignored. The settings still start empty.
            try { File.Copy(file, file + ".corrupt", overwrite: true); } catch { }
        }
    }

    public const string HideContentKey = "notifications.hideContent";

    /// <summary>Whether alert text should hide the sender and the message.</summary>
    public static bool HideNotificationContent(string dataDir) => Open(dataDir).Get(HideContentKey, false);

    /// <summary>One instance per file, so readers can never hold a stale copy.</summary>
    public static Settings Open(string dataDir)
    {
        lock (Instances)
        {
            string file = Path.Combine(dataDir, "settings.json");
            if (!Instances.TryGetValue(file, out var settings)) Instances[file] = settings = new Settings(file);
            return settings;
        }
    }

    public T? Get<T>(string key, T? fallback = default)
    {
        lock (_values)
        {
            if (!_values.TryGetValue(key, out var element)) return fallback;
            // A stored value of the wrong type, or a null, gives the fallback instead of throwing.
            try { return JsonSerializer.Deserialize<T>(element) ?? fallback; }
            catch { return fallback; }
        }
    }

    public void Set<T>(string key, T value)
    {
        lock (_values)
        {
            // Setting null deletes the key, so Get returns the caller's fallback afterwards.
            if (value is null) _values.Remove(key);
            else _values[key] = JsonSerializer.SerializeToElement(value);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                // Writing to .tmp and then moving it over the file means a crash leaves either the
                // old or the new JSON, never a half-written file.
                File.WriteAllText(_file + ".tmp", JsonSerializer.Serialize(_values));
                File.Move(_file + ".tmp", _file, overwrite: true);
            }
            catch (Exception e) { CoreLog.W("SoltetorSettings", "Couldn't save settings: " + e.Message); }
        }
    }
}
