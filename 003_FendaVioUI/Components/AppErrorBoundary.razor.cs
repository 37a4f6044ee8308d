using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using FendaVio.Shared.Resources;

namespace FendaVio.UI.Components;

/// <summary>
/// Yakalanmamış istisnaları zarif bir hata ekranıyla gösteren modern hata sınırı bileşeni.
/// </summary>
[Authorize]
public class AppErrorBoundary : ErrorBoundaryBase
{
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = null!;

    private const bool IsDebug =
#if DEBUG
        true;
#else
        false;
#endif

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (CurrentException == null)
        {
            __builder.AddContent(0, ChildContent);
            return;
        }

        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "class", "fixed inset-0 z-[9990] flex flex-col items-center justify-center bg-surface p-6 text-center animate-fade-in");

        if (CurrentException is FendaVio.Shared.Exceptions.UpdateRequiredException)
        {
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "max-w-md w-full bg-surface border border-surface-container-high rounded-3xl p-8 shadow-2xl flex flex-col items-center text-center space-y-6");
            __builder.AddMarkupContent(5, "<div class=\"w-20 h-20 bg-error/10 text-error rounded-full flex items-center justify-center mb-2 shadow-[0_0_30px_0_rgba(244,67,54,0.2)]\"><span class=\"material-symbols-outlined text-[48px]\">system_update</span></div>\n                \n                ");
            __builder.OpenElement(6, "h3");
            __builder.AddAttribute(7, "class", "text-2xl font-bold font-display text-on-surface");
            __builder.AddContent(8, Loc["Error_UpdateTitle"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(9, "\n                \n                ");
            __builder.OpenElement(10, "p");
            __builder.AddAttribute(11, "class", "text-sm text-on-surface-variant leading-relaxed");
            __builder.AddContent(12, CurrentException.Message);
            __builder.CloseElement();
            __builder.AddMarkupContent(13, "\n\n                ");
            __builder.OpenElement(14, "p");
            __builder.AddAttribute(15, "class", "text-xs text-on-surface-variant/70 mt-2");
            __builder.AddContent(16, Loc["Error_UpdateDesc"]);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(17, "div");
            __builder.AddAttribute(18, "class", "max-w-sm w-full flex flex-col items-center gap-5");
            __builder.AddMarkupContent(19, "<div class=\"w-20 h-20 rounded-full bg-error/10 text-error flex items-center justify-center shadow-inner\"><span class=\"material-symbols-outlined text-[40px]\">error</span></div>\n\n                \n                ");
            __builder.OpenElement(20, "div");
            __builder.OpenElement(21, "h2");
            __builder.AddAttribute(22, "class", "text-xl font-black text-on-surface font-headline tracking-tight");
            __builder.AddContent(23, Loc["Error_GeneralTitle"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(24, "\n                    ");
            __builder.OpenElement(25, "p");
            __builder.AddAttribute(26, "class", "text-sm text-on-surface-variant mt-1.5 leading-relaxed");
            __builder.AddContent(27, Loc["Error_GeneralDesc"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.OpenElement(41, "div");
            __builder.AddAttribute(42, "class", "flex flex-col gap-3 w-full");
            __builder.OpenElement(43, "button");
            __builder.AddAttribute(44, "class", "w-full py-3 rounded-2xl bg-primary text-on-primary font-bold text-sm flex items-center justify-center gap-2 hover:brightness-110 active:scale-95 transition-all shadow-md");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(45, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Recover));
            __builder.AddMarkupContent(46, "<span class=\"material-symbols-outlined text-[18px]\">refresh</span>\n                        ");
            __builder.AddContent(47, Loc["Error_RefreshBtn"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(48, "\n                    ");
            __builder.OpenElement(49, "button");
            __builder.AddAttribute(50, "class", "w-full py-3 rounded-2xl bg-surface-container-high text-on-surface font-bold text-sm flex items-center justify-center gap-2 hover:bg-surface-container-highest active:scale-95 transition-all");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(51, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, GoHome));
            __builder.AddMarkupContent(52, "<span class=\"material-symbols-outlined text-[18px]\">home</span>\n                        ");
            __builder.AddContent(53, Loc["Error_HomeBtn"]);
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.CloseElement();
        }

        __builder.CloseElement();
    }

    private void GoHome()
    {
        Recover();
        Navigation.NavigateTo("/");
    }

    protected override Task OnErrorAsync(Exception exception)
    {
        return Task.CompletedTask;
    }
}
