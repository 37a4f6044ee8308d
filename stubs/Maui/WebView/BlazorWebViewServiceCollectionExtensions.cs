// Stand-in for .NET MAUI (MAUI cannot be built or run here): the web view's Blazor services are those of
// ASP.NET Core interactive server rendering, which drives the browser tab that plays the web view.
using Microsoft.AspNetCore.Components.Server;

namespace Microsoft.Extensions.DependencyInjection;

public static class BlazorWebViewServiceCollectionExtensions
{
    public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
    {
        services.AddRazorComponents().AddInteractiveServerComponents();
        return services;
    }

    /// <summary>The browser has its own developer tools; the stand-in adds detailed circuit errors.</summary>
    public static IServiceCollection AddBlazorWebViewDeveloperTools(this IServiceCollection services)
    {
        services.Configure<CircuitOptions>(options => options.DetailedErrors = true);
        return services;
    }
}
