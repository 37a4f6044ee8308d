// Stand-in for .NET MAUI (MAUI cannot be built or run here): SecureStorage.Default keeps values in the device's
// secure-storage file kept by DeviceStore (a plain file readable only by its owner; a device would encrypt it).
namespace Microsoft.Maui.Storage;

public interface ISecureStorage
{
    Task<string?> GetAsync(string key);
    Task SetAsync(string key, string value);
    bool Remove(string key);
}

public static class SecureStorage
{
    public static ISecureStorage Default { get; } = new FileSecureStorage();

    private sealed class FileSecureStorage : ISecureStorage
    {
        public Task<string?> GetAsync(string key) => Task.FromResult(DeviceStore.Secure.Get(key));

        public Task SetAsync(string key, string value)
        {
            DeviceStore.Secure.Set(key, value);
            return Task.CompletedTask;
        }

        public bool Remove(string key) => DeviceStore.Secure.Remove(key);
    }
}
