// Stand-in for .NET MAUI (MAUI cannot be built or run here): renders the BlazorWebView's host page around its
// root components, each in interactive server render mode without prerendering, as a web view starts them.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Microsoft.Maui.Hosting;

internal sealed class WebViewHostPage : ComponentBase
{
    private static readonly IComponentRenderMode RenderMode = new InteractiveServerRenderMode(prerender: false);

    /// <summary>Markup strings and root component types, in document order.</summary>
    [Parameter] public IReadOnlyList<object> Parts { get; set; } = Array.Empty<object>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        foreach (var part in Parts)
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
