/*
 * Renders a status block for lists and pages. While IsLoading is set it shows a spinning progress
 * circle with LoadingText. Otherwise, if IsEmpty is set, it shows EmptyIcon with EmptyText.
 * Loading takes precedence when both flags are true. When neither flag is set, only the empty
 * wrapper div is rendered.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using MudBlazor;
using FendaVio.Shared.Resources;

namespace FendaVio.UI.Components.Common;

[Authorize]
public class UiState : ComponentBase
{
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = null!;

    [Parameter]
    public bool IsLoading { get; set; } = false;

    [Parameter]
    public bool IsEmpty { get; set; } = false;

    [Parameter]
    public string LoadingText { get; set; } = "Yukleniyor...";

    [Parameter]
    public string EmptyText { get; set; } = "Kayit bulunamadi.";

    [Parameter]
    public string EmptyIcon { get; set; } = Icons.Material.Filled.Inbox;

    [Parameter]
    public string CssClass { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // CssClass is appended after a space, so with the default empty string the class ends in a
        // trailing space. Extra classes always land next to the base class.
        builder.AddAttribute(1, "class", "nf-state-block " + CssClass);
        // Checked before IsEmpty, so IsLoading=true with IsEmpty=true still shows the spinner.
        if (IsLoading)
        {
            builder.OpenComponent<MudProgressCircular>(2);
            builder.AddComponentParameter(3, "Color", Color.Primary);
            builder.AddComponentParameter(4, "Indeterminate", true);
            builder.CloseComponent();
            builder.AddMarkupContent(5, "\r\n        ");
            builder.OpenComponent<MudText>(6);
            builder.AddComponentParameter(7, "Typo", Typo.body2);
            builder.AddComponentParameter(8, "Class", "mt-2");
            // MudText takes its body as a RenderFragment, so the lambda writes LoadingText as that
            // child content.
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(text => text.AddContent(10, LoadingText)));
            builder.CloseComponent();
        }
        else if (IsEmpty)
        {
            builder.OpenComponent<MudIcon>(11);
            builder.AddComponentParameter(12, "Icon", EmptyIcon);
            builder.AddComponentParameter(13, "Size", Size.Large);
            builder.AddComponentParameter(14, "Class", "mb-2");
            builder.CloseComponent();
            builder.AddMarkupContent(15, "\r\n        ");
            builder.OpenComponent<MudText>(16);
            builder.AddComponentParameter(17, "Typo", Typo.body2);
            builder.AddAttribute(18, "ChildContent", (RenderFragment)(text => text.AddContent(19, EmptyText)));
            builder.CloseComponent();
        }
        // The wrapper is closed in every branch, so the caller's classes still apply when nothing
        // inside is shown.
        builder.CloseElement();
    }
}
