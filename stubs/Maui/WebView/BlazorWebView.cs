// Stand-in for .NET MAUI (MAUI cannot be built or run here): BlazorWebView only holds its host page and root
// components; WebViewServer serves them to a browser tab, which plays the web view.
using Microsoft.Maui.Controls;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public class BlazorWebView : View
{
    /// <summary>Path of the host page inside the app, e.g. "wwwroot/index.html".</summary>
    public string? HostPage { get; set; }

    public IList<RootComponent> RootComponents { get; } = new List<RootComponent>();
}

public class RootComponent
{
    /// <summary>CSS selector of the element the component renders into; the stand-in handles "#id".</summary>
    public string? Selector { get; set; }

    public Type? ComponentType { get; set; }
}
