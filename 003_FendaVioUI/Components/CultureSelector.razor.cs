/*
 * Shows a language dropdown that switches the app's culture among Turkish, US English and German.
 * OnInitialized reads the running culture into CurrentCulture, which the render tree uses for the
 * short label and the highlighted option. Clicking the toggle button flips IsMenuOpen, and while
 * it is open three option buttons each call OnCultureChanged with a fixed culture name.
 * OnCultureChanged saves the choice in localStorage, a culture cookie, the thread default cultures
 * and DeviceService, then has the browser reload the page. When focus leaves the component,
 * HideMenu closes the menu after a short delay.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using FendaVio.Shared.Resources;

namespace FendaVio.UI.Components;

[Authorize]
public class CultureSelector : ComponentBase
{
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
    [Inject] private FendaVio.UI.Services.IDeviceService DeviceService { get; set; } = null!;

    [Parameter] public string Class { get; set; } = "";

    /// <summary>
    /// Controls whether the option list is part of the render tree; ToggleMenu, HideMenu and
    /// OnCultureChanged are the only writers.
    /// </summary>
    private bool IsMenuOpen = false;
    /// <summary>
    /// The starting value is replaced in OnInitialized before the first render, so it only matters
    /// if that method is skipped.
    /// </summary>
    private string CurrentCulture = "en-US";

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // A null Class parameter becomes "", so the wrapper always keeps "relative". The
        // dropdown's absolute "top-full right-0" positioning depends on that class.
        __builder.AddAttribute(1, "class", "relative " + (Class ?? ""));
        // focusout bubbles, so it fires whenever focus leaves any button inside the wrapper,
        // including when an option is clicked.
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.FocusEventArgs>(2, "onfocusout", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.FocusEventArgs>(this, HideMenu));
            
        __builder.OpenElement(3, "button");
        __builder.AddAttribute(4, "type", "button");
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(5, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleMenu));
        __builder.AddAttribute(6, "class", "flex items-center gap-2 px-3 h-10 rounded-full text-on-surface-variant hover:text-on-surface hover:bg-slate-100 dark:hover:bg-slate-800 transition-all font-medium text-sm");
        __builder.AddMarkupContent(7, "<span class=\"material-symbols-outlined text-[20px]\">language</span>\n        ");
        __builder.OpenElement(8, "span");
        __builder.AddAttribute(9, "class", "font-bold");
        __builder.AddContent(10, this.GetCurrentLanguageName());
        __builder.CloseElement();
        __builder.CloseElement();

        // The sequence numbers inside this branch are constants, so the diff lines up the same
        // three buttons whenever the menu reappears.
        if (this.IsMenuOpen)
        {
            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "class", "absolute right-0 top-full mt-2 w-40 bg-surface-container-lowest dark:bg-slate-900 rounded-xl border border-outline-variant/10 shadow-2xl overflow-hidden z-[100]");
            __builder.OpenElement(13, "button");
            __builder.AddAttribute(14, "type", "button");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(15, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => this.OnCultureChanged("tr-TR")));
            // Only the option whose name equals CurrentCulture gets the primary styling. A culture
            // such as "fr-FR" highlights none.
            __builder.AddAttribute(16, "class", "w-full flex items-center gap-3 px-4 py-3 hover:bg-slate-100 dark:hover:bg-slate-800 transition-colors " + (this.CurrentCulture == "tr-TR" ? "text-primary font-bold bg-primary/5" : "text-on-surface"));
            __builder.AddMarkupContent(17, "<span class=\"text-lg\">🇹🇷</span> ");
            __builder.AddMarkupContent(18, "<span>Türkçe</span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(19, "\n            ");
            __builder.OpenElement(20, "button");
            __builder.AddAttribute(21, "type", "button");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(22, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => this.OnCultureChanged("en-US")));
            __builder.AddAttribute(23, "class", "w-full flex items-center gap-3 px-4 py-3 hover:bg-slate-100 dark:hover:bg-slate-800 transition-colors " + (this.CurrentCulture == "en-US" ? "text-primary font-bold bg-primary/5" : "text-on-surface"));
            __builder.AddMarkupContent(24, "<span class=\"text-lg\">🇬🇧</span> ");
            __builder.AddMarkupContent(25, "<span>English</span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(26, "\n            ");
            __builder.OpenElement(27, "button");
            __builder.AddAttribute(28, "type", "button");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(29, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => this.OnCultureChanged("de-DE")));
            __builder.AddAttribute(30, "class", "w-full flex items-center gap-3 px-4 py-3 hover:bg-slate-100 dark:hover:bg-slate-800 transition-colors " + (this.CurrentCulture == "de-DE" ? "text-primary font-bold bg-primary/5" : "text-on-surface"));
            __builder.AddMarkupContent(31, "<span class=\"text-lg\">🇩🇪</span> ");
            __builder.AddMarkupContent(32, "<span>Deutsch</span>");
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // The invariant culture has an empty Name, which falls back to "en-US". Other names are
        // kept as they are, even ones the menu does not offer.
        this.CurrentCulture = System.Globalization.CultureInfo.CurrentCulture.Name;
        if (string.IsNullOrEmpty(this.CurrentCulture))
        {
            this.CurrentCulture = "en-US";
        }
    }

    private void ToggleMenu()
    {
        this.IsMenuOpen = !this.IsMenuOpen;
    }

    private async Task HideMenu()
    {
        // The 200 ms wait lets an option's click reach OnCultureChanged before this handler
        // removes the option buttons from the tree.
        await Task.Delay(200);
        this.IsMenuOpen = false;
        this.StateHasChanged();
    }

    private string GetCurrentLanguageName()
    {
        // Any culture outside the three menu entries is labelled "EN", even though CurrentCulture
        // still holds its real name.
        return this.CurrentCulture switch
        {
            "tr-TR" => "TR",
            "en-US" => "EN",
            "de-DE" => "DE",
            _ => "EN"
        };
    }

    /// <summary>
    /// Returns at once for the culture already in use, so no storage write or reload happens.
    /// Otherwise it runs the persistence steps in order and ends with a reload.
    /// </summary>
    private async Task OnCultureChanged(string value)
    {
        if (this.CurrentCulture == value) return;

        this.CurrentCulture = value;
        // The menu closes before the first await, so the next render already hides it.
        this.IsMenuOpen = false;

        // Persist in localStorage
        await JSRuntime.InvokeVoidAsync("localStorage.setItem", "Blazor-Culture", value);

        // Persist in ASP.NET Core cookie
        var cookieValue = $"c={value}|uic={value}";
        // The value has the form "c=de-DE|uic=de-DE", which ASP.NET Core's cookie culture provider
        // reads. path=/ covers the whole site, and max-age 31536000 seconds is 365 days.
        await JSRuntime.InvokeVoidAsync("eval", $"document.cookie = '.AspNetCore.Culture={cookieValue}; path=/; max-age=31536000'");

        // Apply to the app now and at its next start (it reads Preferences "App-Culture")
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = new System.Globalization.CultureInfo(value);
        // The same culture string goes to every store, so localStorage, the cookie and the saved
        // preference agree. The delayed reload then rebuilds the page under the new culture.
        DeviceService.SaveCulture(value);

        // Realtime reload
        await JSRuntime.InvokeVoidAsync("eval", $"setTimeout(() => window.location.reload(), 150)");
    }
}
