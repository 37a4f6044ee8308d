// Stand-in for .NET MAUI (MAUI cannot be built or run here): AppInfo reads the app's version from the assembly
// that holds the registered Application: [AssemblyMetadata] "ApplicationDisplayVersion"/"ApplicationVersion"
// (the MAUI project properties) if the app emits them, else its assembly version.
using System.Reflection;

namespace Microsoft.Maui.ApplicationModel;

public interface IAppInfo
{
    string VersionString { get; }
    string BuildString { get; }
}

public static class AppInfo
{
    public static IAppInfo Current { get; } = new AssemblyAppInfo();

    internal static Assembly? AppAssembly { get; set; }

    private sealed class AssemblyAppInfo : IAppInfo
    {
        private Assembly Assembly => AppAssembly ?? Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly;

        public string VersionString => Metadata("ApplicationDisplayVersion") ?? Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

        public string BuildString => Metadata("ApplicationVersion") ?? Assembly.GetName().Version?.Revision.ToString() ?? "1";

        private string? Metadata(string key) =>
            Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value;
    }
}
