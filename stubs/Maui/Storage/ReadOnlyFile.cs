// Stand-in for .NET MAUI (MAUI cannot be built or run here): a file on the device, by its full path.
namespace Microsoft.Maui.Storage;

public class ReadOnlyFile
{
    public ReadOnlyFile(string fullPath) => FullPath = fullPath;

    public string FullPath { get; }
}
