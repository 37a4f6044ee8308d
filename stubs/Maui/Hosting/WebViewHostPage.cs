// Stand-in for .NET MAUI (MAUI cannot be built or run here): renders the BlazorWebView's host page around its
// root components, each in interactive server render mode without prerendering, as a web view starts them;
// the app's own Router then routes inside the circuit.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Microsoft.Maui.Hosting;

internal sealed class WebViewHostPage : ComponentBase
{
    private static readonly IComponentRenderMode RenderMode = new InteractiveServerRenderMode(prerender: false);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        foreach (var part in WebViewServer.HostPage)
        {
            if (part is Type component)
            {
                builder.OpenComponent(1, component);
                builder.AddComponentRenderMode(RenderMode);
                builder.CloseComponent();
            }
            else
            {
                builder.AddMarkupContent(0, (string)part);
            }
        }
    }
}

/// <summary>Catch-all page route: any path without a file extension is a page of the app, answered by the host page.</summary>
[Route("/{*path:nonfile}")]
public sealed class WebViewRoute : ComponentBase
{
    [Parameter] public string? Path { get; set; }
}
