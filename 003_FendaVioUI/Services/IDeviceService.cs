/*
 * Declares what the UI needs from the device: version and identity facts, a nullable device token,
 * opening URLs, and saving the culture.
 */
namespace FendaVio.UI.Services
{
    public interface IDeviceService
    {
        bool IsPhone { get; }
        string AppVersion { get; }
        int BuildNumber { get; }
        string Platform { get; }
        string DeviceName { get; }
        Task<string?> GetDeviceTokenAsync();
        Task OpenUrlAsync(string url);
        void SaveCulture(string culture);
    }
}
