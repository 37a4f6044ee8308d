/*
 * Renders one fixed block of static markup as a component marked with the Authorize attribute. It
 * takes no parameters and keeps no state.
 */
#pragma warning disable 1591

namespace FendaVio.UI
{
    [global::Microsoft.AspNetCore.Authorization.Authorize]
    public class Component1 : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // The whole fragment is added as a single markup frame at sequence 0, so the renderer
            // treats it as one static unit and does not diff inside it.
            __builder.AddMarkupContent(0, "<div class=\"my-component\" b-bexj2bsiqv>\r\n    This component is defined in the <strong b-bexj2bsiqv>FendaVio.UI</strong> library.\r\n</div>");
        }
        #pragma warning restore 1998

        [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::Microsoft.Extensions.Localization.IStringLocalizer<FendaVio.Shared.Resources.SharedResource> Loc { get; set; } = default!;
    }
}
#pragma warning restore 1591
