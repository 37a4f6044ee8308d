/*
 * Wraps a page body in a full-viewport container under a fixed MudBlazor theme, for authentication
 * pages that show no navigation menu. The theme object is built once per layout instance and
 * passed to MudThemeProvider on each render. The dialog, snackbar and popover providers are
 * rendered next to the body, so MudBlazor dialogs, snackbars and popovers opened by the page have
 * a host to render into.
 */
#pragma warning disable 1591

namespace FendaVio.UI.Layouts
{
    using FendaVio.Shared.Resources;
    using Microsoft.Extensions.Localization;

    /// <summary>
    /// Layout for authentication pages (no navigation menu).
    /// </summary>
    [Microsoft.AspNetCore.Authorization.Authorize]
    public class AuthLayout : Microsoft.AspNetCore.Components.LayoutComponentBase
    {
        /// <summary>
        /// Created once when the layout is constructed and reused on every render, rather than
        /// rebuilt inside BuildRenderTree.
        /// </summary>
        private global::MudBlazor.MudTheme _currentTheme = new global::MudBlazor.MudTheme
        {
            PaletteLight = new global::MudBlazor.PaletteLight
            {
                Primary = "#3f51b5",
                PrimaryDarken = "#303f9f",
                PrimaryLighten = "#c5cae9",
                Secondary = "#f50057",
                AppbarBackground = "#ffffff",
                Background = "#f5f6fa",
                Surface = "#ffffff",
                DrawerBackground = "#ffffff",
                DrawerText = "#333333",
                TextPrimary = "#111827",
                TextSecondary = "#4b5563"
            },
            LayoutProperties = new global::MudBlazor.LayoutProperties
            {
                // This is the default corner radius for MudBlazor components under this theme.
                DefaultBorderRadius = "12px"
            },
            Typography = new global::MudBlazor.Typography
            {
                Default = new global::MudBlazor.DefaultTypography
                {
                    // Fonts are tried in order, and the generic sans-serif family is the last
                    // fallback when none of the named fonts is available.
                    FontFamily = new[] { "Inter", "Roboto", "Helvetica", "Arial", "sans-serif" }
                }
            }
        };

        [Microsoft.AspNetCore.Components.Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;

        #pragma warning disable 1998
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Sequence numbers mark fixed source positions. Blazor's diffing relies on them
            // staying constant between renders, so any edit here must keep them unique and
            // ascending.
            __builder.OpenComponent<global::MudBlazor.MudThemeProvider>(0);
            __builder.AddComponentParameter(1, "Theme", this._currentTheme);
            __builder.CloseComponent();
            __builder.AddMarkupContent(2, "\r\n");
            __builder.OpenComponent<global::MudBlazor.MudDialogProvider>(3);
            __builder.CloseComponent();
            __builder.AddMarkupContent(4, "\r\n");
            __builder.OpenComponent<global::MudBlazor.MudSnackbarProvider>(5);
            __builder.CloseComponent();
            __builder.AddMarkupContent(6, "\r\n");
            __builder.OpenComponent<global::MudBlazor.MudPopoverProvider>(7);
            __builder.CloseComponent();
            __builder.AddMarkupContent(8, "\r\n\r\n");
            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "class", "auth-layout-root");
            // Makes the root span the full viewport width and at least its full height, with no
            // outer spacing.
            __builder.AddAttribute(11, "style", "width: 100vw; min-height: 100vh; margin: 0; padding: 0;");
            // Body holds the routed page's content, which LayoutComponentBase supplies, so the
            // page renders inside this root div.
            __builder.AddContent(12, Body);
            __builder.CloseElement();
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
