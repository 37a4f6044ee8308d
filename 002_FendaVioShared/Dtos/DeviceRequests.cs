/*
 * Defines the app version check request (platform, version, build number) and its answer: update
 * required or available, the latest and minimum versions, a message and a store link. Also defines
 * a device token registration request.
 */
namespace FendaVio.Shared.Dtos;

public class AppVersionCheckRequest
{
    public string Platform { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public int BuildNumber { get; set; }
}

public class AppVersionCheckResponse
{
    public bool IsUpdateRequired { get; set; }
    public bool IsUpdateAvailable { get; set; }
    public string LatestVersion { get; set; } = string.Empty;
    public string MinimumSupportedVersion { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string StoreUrl { get; set; } = string.Empty;
}

public class RegisterDeviceTokenRequest
{
    public string DeviceToken { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string? DeviceName { get; set; }
}
