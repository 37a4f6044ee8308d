// Stand-in for .NET MAUI (MAUI cannot be built or run here): serves the app's BlazorWebView to a browser tab,
// which plays the web view. Every page path answers the host page (the app's wwwroot/index.html with its
// web-view script swapped for the server-side blazor.web.js) with the root components rendered in interactive
// server mode, prerender off. Static files come from the static web assets (the app's wwwroot, _content/* of
// the libraries, _framework/*). There is no endpoint authorization: routing and [Authorize] happen inside the
// app through its own AuthenticationStateProvider, as in a web view. POST /account/logout (MainLayout's web
// sign-out form) calls the registered provider's Logout() and redirects to /login.
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;

namespace Microsoft.Maui.Hosting;

internal static class WebViewServer
{
    /// <summary>The host page cut into markup strings and root component types, in document order.</summary>
    internal static IReadOnlyList<object> HostPage { get; private set; } = Array.Empty<object>();

    public static void Map(WebApplication app)
    {
        HostPage = BuildHostPage(app);

        app.UseAntiforgery();
        app.MapStaticAssets();
        app.MapPost("/account/logout", LogoutAsync);
        // The one fallback: WebViewRoute's catch-all route renders WebViewHostPage for every page path. As a Razor
        // components endpoint (a RazorComponentResult persists no component state) it hands the antiforgery token
        // to the circuit, so MainLayout's sign-out form carries one.
        app.MapRazorComponents<WebViewHostPage>().AddInteractiveServerRenderMode();
    }

    private static async Task<IResult> LogoutAsync(HttpContext context, IAntiforgery antiforgery)
    {
        if (!await antiforgery.IsRequestValidAsync(context)) return Results.BadRequest("Invalid antiforgery token.");
        var provider = context.RequestServices.GetService<AuthenticationStateProvider>();
        var result = provider?.GetType().GetMethod("Logout", Type.EmptyTypes)?.Invoke(provider, null);
        if (result is Task task) await task;
        return Results.Redirect("/login");
    }

    private static IReadOnlyList<object> BuildHostPage(WebApplication app)
    {
        var webView = (app.Services.GetRequiredService<Application>().MainPage as ContentPage)?.Content as BlazorWebView
            ?? throw new InvalidOperationException("The app's MainPage must be a ContentPage holding a BlazorWebView.");
        var path = (webView.HostPage ?? "wwwroot/index.html").Replace('\\', '/');
        if (path.StartsWith("wwwroot/", StringComparison.OrdinalIgnoreCase)) path = path["wwwroot/".Length..];
        var file = app.Environment.WebRootFileProvider.GetFileInfo(path);
        if (!file.Exists) throw new FileNotFoundException($"Host page '{webView.HostPage}' not found among the static web assets.");
        using var reader = new StreamReader(file.CreateReadStream());
        var html = Regex.Replace(reader.ReadToEnd(),
            @"<script[^>]*_framework/blazor\.webview\.js[^>]*>\s*</script>",
            "<script src=\"_framework/blazor.web.js\"></script>");

        var parts = new List<(int Start, int End, Type Type)>();
        foreach (var root in webView.RootComponents)
        {
            var id = root.Selector?.StartsWith('#') == true ? root.Selector[1..] : throw new NotSupportedException($"Selector '{root.Selector}': the stand-in handles '#id' selectors only.");
            var open = Regex.Match(html, $@"<(?<tag>[a-zA-Z][\w-]*)\b[^>]*\bid\s*=\s*[""']{Regex.Escape(id)}[""'][^>]*>");
            if (!open.Success) throw new InvalidOperationException($"No element '{root.Selector}' in the host page.");
            var close = html.IndexOf($"</{open.Groups["tag"].Value}>", open.Index + open.Length, StringComparison.OrdinalIgnoreCase);
            parts.Add((open.Index + open.Length, close, root.ComponentType ?? throw new InvalidOperationException("RootComponent without ComponentType.")));
        }

        var result = new List<object>();
        var position = 0;
        foreach (var (start, end, type) in parts.OrderBy(p => p.Start))
        {
            result.Add(html[position..start]);
            result.Add(type);
            position = end;
        }
        result.Add(html[position..]);
        return result;
    }
}
