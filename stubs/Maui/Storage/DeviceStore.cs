// Stand-in for .NET MAUI (MAUI cannot be built or run here): a device keeps Preferences and SecureStorage across
// restarts; the stand-in keeps each in a JSON file under the user's data folder
// (LocalApplicationData/FendaVio, or --Maui:DataFolder=DIR). --Preferences:key=value on the host's command line
// overrides the file's Preferences at start. SecureStorage is a plain file readable only by its owner, not encrypted.
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui.Storage;

internal static class DeviceStore
{
    private static Lazy<(JsonFileStore Preferences, JsonFileStore Secure)> _stores = new(Open);

    public static JsonFileStore Preferences => _stores.Value.Preferences;
    public static JsonFileStore Secure => _stores.Value.Secure;

    public static void Reset() => _stores = new(Open);

    private static (JsonFileStore, JsonFileStore) Open()
    {
        var config = new ConfigurationBuilder().AddCommandLine(MauiApp.Args).Build();
        var folder = config["Maui:DataFolder"] is { Length: > 0 } dir ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "FendaVio");
        var preferences = new JsonFileStore(Path.Combine(folder, "preferences.json"));
        foreach (var (key, value) in config.GetSection("Preferences").AsEnumerable(makePathsRelative: true))
        {
            if (value is not null) preferences.Set(key, value);
        }
        return (preferences, new JsonFileStore(Path.Combine(folder, "secure-storage.json")));
    }
}

internal sealed class JsonFileStore
{
    private readonly string _path;
    private readonly Dictionary<string, string> _values;

    public JsonFileStore(string path)
    {
        _path = path;
        _values = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
            : new();
    }

    public string? Get(string key)
    {
        lock (_values) return _values.TryGetValue(key, out var value) ? value : null;
    }

    public void Set(string key, string value)
    {
        lock (_values) { _values[key] = value; Save(); }
    }

    public bool Remove(string key)
    {
        lock (_values) { var removed = _values.Remove(key); if (removed) Save(); return removed; }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(_values, new JsonSerializerOptions { WriteIndented = true }));
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(temp, _path, overwrite: true);
    }
}
