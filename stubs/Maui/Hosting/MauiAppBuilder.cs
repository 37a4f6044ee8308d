// Stand-in for .NET MAUI (MAUI cannot be built or run here): MauiAppBuilder collects the app's services in an
// ASP.NET Core WebApplicationBuilder's service collection; fonts are only recorded (a browser draws the text).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace Microsoft.Maui.Hosting;

public sealed class MauiAppBuilder
{
    private readonly WebApplicationBuilder _web;

    internal MauiAppBuilder(string[] args)
    {
        _web = WebApplication.CreateBuilder(args);
        _web.WebHost.UseStaticWebAssets();
        if (string.IsNullOrEmpty(_web.Configuration["urls"])) _web.WebHost.UseUrls("http://127.0.0.1:5080");
    }

    public IServiceCollection Services => _web.Services;

    public MauiAppBuilder UseMauiApp<TApp>() where TApp : Application
    {
        Services.TryAddSingleton<Application, TApp>();
        AppInfo.AppAssembly = typeof(TApp).Assembly;
        return this;
    }

    public MauiAppBuilder ConfigureFonts(Action<IFontCollection>? configureDelegate)
    {
        configureDelegate?.Invoke(new FontCollection());
        return this;
    }

    public MauiApp Build() => new(_web.Build());

    private sealed class FontCollection : IFontCollection
    {
        private readonly List<(string File, string? Alias)> _fonts = new();

        public IFontCollection AddFont(string filename, string? alias = null)
        {
            _fonts.Add((filename, alias));
            return this;
        }
    }
}

public interface IFontCollection
{
    IFontCollection AddFont(string filename, string? alias = null);
}
