// Stand-in for .NET MAUI (MAUI cannot be built or run here): Launcher hands a URI to the host's desktop opener
// (xdg-open, open, or the Windows shell), and a file to open the same way. On a machine without one it logs the
// URI and answers false.
using System.Diagnostics;
using Microsoft.Maui.Storage;

namespace Microsoft.Maui.ApplicationModel;

public interface ILauncher
{
    Task<bool> OpenAsync(Uri uri);
    Task<bool> OpenAsync(string uri);
    Task<bool> OpenAsync(OpenFileRequest request);
}

/// <summary>A local file for the system to open with its app for the file's type.</summary>
public class OpenFileRequest
{
    public OpenFileRequest(string title, ReadOnlyFile file) => (Title, File) = (title, file);

    public string Title { get; set; }

    public ReadOnlyFile File { get; set; }
}

public static class Launcher
{
    public static ILauncher Default { get; } = new ShellLauncher();

    private sealed class ShellLauncher : ILauncher
    {
        public Task<bool> OpenAsync(string uri) => OpenAsync(new Uri(uri));

        /// <summary>
        /// The title is not used in this stub. On Android, MAUI shows it as the chooser's title.
        /// </summary>
        public Task<bool> OpenAsync(OpenFileRequest request) => OpenAsync(new Uri(request.File.FullPath));

        public Task<bool> OpenAsync(Uri uri)
        {
            var target = uri.IsFile ? uri.LocalPath : uri.AbsoluteUri;
            try
            {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Launcher stand-in could not open {target}: {ex.Message}");
                return Task.FromResult(false);
            }
        }
    }
}
