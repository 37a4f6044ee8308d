// Stand-in for .NET MAUI (MAUI cannot be built or run here): Preferences.Default reads and writes the device's
// preferences file kept by DeviceStore (values stored as invariant-culture text).
using System.Globalization;

namespace Microsoft.Maui.Storage;

public interface IPreferences
{
    T Get<T>(string key, T defaultValue);
    void Set<T>(string key, T value);
    void Remove(string key);
}

public static class Preferences
{
    public static IPreferences Default { get; } = new FilePreferences();

    private sealed class FilePreferences : IPreferences
    {
        public T Get<T>(string key, T defaultValue)
        {
            var text = DeviceStore.Preferences.Get(key);
            if (text is null) return defaultValue;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        public void Set<T>(string key, T value)
        {
            if (value is null) Remove(key);
            else DeviceStore.Preferences.Set(key, Convert.ToString(value, CultureInfo.InvariantCulture)!);
        }

        public void Remove(string key) => DeviceStore.Preferences.Remove(key);
    }
}
