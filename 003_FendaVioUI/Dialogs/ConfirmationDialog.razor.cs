/*
 * Renders a generic yes/no confirmation dialog whose title, message, button labels, icon and
 * colour come from parameters. BuildRenderTree wraps two hand-built fragments in a MudDialog: the
 * icon with its text, and the two buttons. Confirm closes the dialog with DialogResult.Ok(true),
 * while Cancel closes it as cancelled. The Color parameter drives three lookup methods so that the
 * icon badge and the confirm button share one colour.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using FendaVio.Shared.Resources;
using Microsoft.Extensions.Localization;

namespace FendaVio.UI.Dialogs;

[Authorize]
public class ConfirmationDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = null!;

    /// <summary>
    /// These defaults apply whenever the caller does not pass the matching parameter.
    /// </summary>
    [Parameter] public string Title { get; set; } = "Onay";
    [Parameter] public string Content { get; set; } = "Bu işlemi gerçekleştirmek istediğinize emin misiniz?";
    [Parameter] public string ConfirmText { get; set; } = "Evet";
    [Parameter] public string CancelText { get; set; } = "İptal";
    /// <summary>
    /// Matched case-insensitively against "error", "success" and "warning". Any other value gives
    /// primary styling, and the value must not be null because each lookup calls ToLower on it.
    /// </summary>
    [Parameter] public string Color { get; set; } = "Primary";
    [Parameter] public string Icon { get; set; } = "help";

    /// <summary>
    /// The fragments use separate sequence ranges: 3–19 for content and 21–31 for actions. The
    /// component's own frames use 0–2 and 20.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "nf-confirm-dialog rounded-3xl border border-outline-variant/10 bg-surface-container-low dark:bg-slate-900 overflow-hidden shadow-2xl p-6 max-w-xs sm:max-w-sm mx-auto");
        builder.AddAttribute(2, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(20, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder b)
    {
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "flex flex-col items-center text-center space-y-4 pt-2");

        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "w-14 h-14 rounded-full flex items-center justify-center animate-pulse " + GetIconBgClass());
        b.OpenElement(7, "span");
        b.AddAttribute(8, "class", "material-symbols-outlined text-2xl " + GetIconTextClass());
        // Icon is a Material Symbols ligature name rendered as text, for example the default
        // "help".
        b.AddContent(9, Icon);
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(10, "\n");

        b.OpenElement(11, "div");
        b.AddAttribute(12, "class", "space-y-1");
        b.OpenElement(13, "h3");
        b.AddAttribute(14, "class", "font-headline text-lg font-extrabold text-on-surface tracking-tight");
        b.AddContent(15, Title);
        b.CloseElement();
        b.AddMarkupContent(16, "\n");
        b.OpenElement(17, "p");
        b.AddAttribute(18, "class", "text-xs font-semibold text-on-surface-variant opacity-75 px-2 leading-relaxed");
        b.AddContent(19, Content);
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderActions(RenderTreeBuilder b)
    {
        b.OpenElement(21, "div");
        // The order-* classes put Confirm above Cancel when the buttons stack on narrow screens.
        // From the sm breakpoint up they swap, so Cancel sits on the left.
        b.AddAttribute(22, "class", "flex flex-col sm:flex-row gap-2 w-full pt-4");

        b.OpenElement(23, "button");
        b.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        b.AddAttribute(25, "class", "w-full order-2 sm:order-1 px-4 py-2.5 rounded-xl border border-outline-variant/15 text-xs font-bold text-on-surface-variant hover:bg-surface-container-high dark:hover:bg-white/5 active:scale-98 transition-all duration-200");
        b.AddContent(26, CancelText);
        b.CloseElement();

        b.AddMarkupContent(27, "\n");

        b.OpenElement(28, "button");
        b.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
        b.AddAttribute(30, "class", "w-full order-1 sm:order-2 px-4 py-2.5 rounded-xl text-xs font-bold text-white shadow-md hover:brightness-110 active:scale-98 transition-all duration-200 " + GetConfirmBtnClass());
        b.AddContent(31, ConfirmText);
        b.CloseElement();

        b.CloseElement();
    }

    private void Cancel()
    {
        MudDialog?.Cancel();
    }

    /// <summary>
    /// Callers detect confirmation from a non-cancelled result whose data is true.
    /// </summary>
    private void Confirm()
    {
        MudDialog?.Close(DialogResult.Ok(true));
    }

    /// <summary>
    /// Example: Color "Error" lower-cases to "error" and gives "bg-error/10 text-error". An unknown
    /// value such as "info" gets the primary classes.
    /// </summary>
    private string GetIconBgClass() => Color.ToLower() switch
    {
        "error" => "bg-error/10 text-error",
        "success" => "bg-success/10 text-success",
        "warning" => "bg-warning/10 text-warning",
        _ => "bg-primary/10 text-primary"
    };

    private string GetIconTextClass() => Color.ToLower() switch
    {
        "error" => "text-error",
        "success" => "text-success",
        "warning" => "text-warning",
        _ => "text-primary"
    };

    /// <summary>
    /// The warning variant also sets text-on-warning, which overrides the text-white applied to the
    /// button.
    /// </summary>
    private string GetConfirmBtnClass() => Color.ToLower() switch
    {
        "error" => "bg-error hover:shadow-error/10",
        "success" => "bg-success hover:shadow-success/10",
        "warning" => "bg-warning text-on-warning hover:shadow-warning/10",
        _ => "bg-primary hover:shadow-primary/10"
    };
}
