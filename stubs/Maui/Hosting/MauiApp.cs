// Stand-in for .NET MAUI (MAUI cannot be built or run here): MauiApp wraps an ASP.NET Core WebApplication.
// Running it serves the BlazorWebView of the app's MainPage on a loopback address (see WebViewServer), so a
// browser tab plays the web view. The host sets Args before MauiProgram.CreateMauiApp(): they configure the web
// host (--urls ...) and give initial Preferences (--Preferences:key=value).
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Microsoft.Maui.Storage;

namespace Microsoft.Maui.Hosting;

public sealed class MauiApp : IDisposable, IAsyncDisposable
{
    private static string[] _args = Array.Empty<string>();
    private readonly WebApplication _web;

    internal MauiApp(WebApplication web) => _web = web;

    /// <summary>Command-line arguments of the host; setting them reloads Preferences and SecureStorage.</summary>
    public static string[] Args
    {
        get => _args;
        set
        {
            _args = value ?? Array.Empty<string>();
            DeviceStore.Reset();
        }
    }

    public static MauiAppBuilder CreateBuilder() => new(Args);

    public IServiceProvider Services => _web.Services;

    public Task RunAsync(CancellationToken cancellationToken = default)
    {
        WebViewServer.Map(_web);
        return ((IHost)_web).RunAsync(cancellationToken);
    }

    public void Run() => RunAsync().GetAwaiter().GetResult();

    public void Dispose() => ((IDisposable)_web).Dispose();

    public ValueTask DisposeAsync() => _web.DisposeAsync();
}
