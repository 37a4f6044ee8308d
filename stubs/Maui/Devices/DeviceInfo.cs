// Stand-in for .NET MAUI (MAUI cannot be built or run here): DeviceInfo describes the machine the host runs on
// as a desktop device; the platform is the host's operating system.
namespace Microsoft.Maui.Devices;

public interface IDeviceInfo
{
    DeviceIdiom Idiom { get; }
    DevicePlatform Platform { get; }
    string Name { get; }
    string Model { get; }
}

public static class DeviceInfo
{
    public static IDeviceInfo Current { get; } = new HostDeviceInfo();

    private sealed class HostDeviceInfo : IDeviceInfo
    {
        /// <summary>
        /// Always Desktop in this stub, whereas MAUI reports the running device's idiom, such as
        /// Phone on a phone.
        /// </summary>
        public DeviceIdiom Idiom => DeviceIdiom.Desktop;

        public DevicePlatform Platform =>
            OperatingSystem.IsWindows() ? DevicePlatform.WinUI
            : OperatingSystem.IsMacOS() ? DevicePlatform.MacCatalyst
            : DevicePlatform.Create("Linux");

        public string Name => Environment.MachineName;

        /// <summary>
        /// Fixed text in this stub; MAUI reports the device's actual model.
        /// </summary>
        public string Model => "MauiHost stand-in";
    }
}

public readonly record struct DeviceIdiom(string Name)
{
    public static DeviceIdiom Phone { get; } = new("Phone");
    public static DeviceIdiom Tablet { get; } = new("Tablet");
    public static DeviceIdiom Desktop { get; } = new("Desktop");

    public override string ToString() => Name;
}

public readonly record struct DevicePlatform(string Name)
{
    public static DevicePlatform Android { get; } = new("Android");
    public static DevicePlatform iOS { get; } = new("iOS");
    public static DevicePlatform MacCatalyst { get; } = new("MacCatalyst");
    public static DevicePlatform WinUI { get; } = new("WinUI");

    public static DevicePlatform Create(string platform) => new(platform);

    public override string ToString() => Name;
}
