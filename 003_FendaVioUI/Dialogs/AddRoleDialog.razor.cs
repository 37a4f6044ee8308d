/*
 * Shows a dialog that asks for a role name, with its markup built by hand in BuildRenderTree
 * instead of a Razor template. The text field writes each change into RoleName, and Submit reads
 * RoleName later to decide whether to close. The close icon in the title and the Cancel button
 * both call Cancel, which dismisses the dialog as cancelled. The Create button calls Submit, which
 * returns the typed name as an Ok result only when it is not blank. The cascaded dialog instance
 * and the injected localizer must both be present before anything renders or any button works.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using MudBlazor;
using FendaVio.Shared.Resources;

namespace FendaVio.UI.Dialogs;

[Authorize]
public class AddRoleDialog : ComponentBase
{
    /// <summary>
    /// Cascaded by MudBlazor when the component is shown as a dialog, and used by both Submit and
    /// Cancel to end it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = null!;

    /// <summary>
    /// Starts empty and holds the latest text from the field's ValueChanged callback, so Submit
    /// sees what was last typed.
    /// </summary>
    public string RoleName { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The integer arguments are render-tree sequence numbers and must stay fixed and in
        // increasing order for Blazor's diffing to match old and new frames.
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "rounded-3xl overflow-hidden border border-outline-variant/10 shadow-2xl bg-surface-container-low dark:bg-[#121212]");
        builder.AddAttribute(2, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenElement(3, "div");
            title.AddAttribute(4, "class", "px-6 py-5 border-b border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a] flex items-center justify-between");
            title.OpenElement(5, "div");
            title.AddAttribute(6, "class", "flex items-center gap-2.5");
            title.AddMarkupContent(7, "<span class=\"material-symbols-outlined text-primary text-[20px]\">admin_panel_settings</span>\r\n                ");
            title.OpenElement(8, "h2");
            title.AddAttribute(9, "class", "font-headline text-sm font-bold text-on-surface uppercase tracking-wider");
            title.AddContent(10, Loc["Roles_AddRoleTitle"].Value);
            title.CloseElement();
            title.CloseElement();
            title.AddMarkupContent(11, "\r\n            ");
            title.OpenElement(12, "button");
            title.AddAttribute(13, "type", "button");
            // The title's close icon shares Cancel with the footer button, so both ways out give
            // the same cancelled result.
            title.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            title.AddAttribute(15, "class", "w-8 h-8 rounded-full hover:bg-surface-container-high dark:hover:bg-[#2c2c2c] flex items-center justify-center transition-all text-on-surface-variant hover:scale-105 active:scale-95");
            title.AddMarkupContent(16, "<span class=\"material-symbols-outlined text-[18px]\">close</span>");
            title.CloseElement();
            title.CloseElement();
        }));
        builder.AddAttribute(17, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenElement(18, "div");
            content.AddAttribute(19, "class", "p-6");
            content.OpenComponent<MudTextField<string>>(20);
            content.AddComponentParameter(21, "Label", Loc["Roles_RoleName"].Value);
            content.AddComponentParameter(22, "Variant", Variant.Outlined);
            // Required only makes the field show RequiredError; it does not stop Submit, which
            // does its own blank check.
            content.AddComponentParameter(23, "Required", true);
            content.AddComponentParameter(24, "RequiredError", Loc["Roles_RoleNameRequired"].Value);
            content.AddComponentParameter(25, "Value", RoleName);
            // Value together with ValueChanged stands in for two-way binding; without this
            // callback RoleName would stay "" and Submit would never close the dialog.
            content.AddComponentParameter(26, "ValueChanged", EventCallback.Factory.Create<string>(this, value => RoleName = value));
            content.CloseComponent();
            content.CloseElement();
        }));
        builder.AddAttribute(27, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenElement(28, "div");
            actions.AddAttribute(29, "class", "w-full px-6 py-4.5 border-t border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a] flex justify-end gap-3.5 items-center");
            actions.OpenElement(30, "button");
            actions.AddAttribute(31, "type", "button");
            actions.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(33, "class", "px-5 py-2.5 rounded-xl border border-outline-variant/10 text-on-surface-variant hover:text-on-surface hover:bg-surface-container-high dark:hover:bg-[#2c2c2c] text-xs font-bold transition-all duration-300 hover:scale-[1.02] active:scale-95");
            actions.AddContent(34, Loc["Btn_Cancel"].Value);
            actions.CloseElement();
            actions.AddMarkupContent(35, "\r\n            ");
            actions.OpenElement(36, "button");
            actions.AddAttribute(37, "type", "button");
            actions.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
            actions.AddAttribute(39, "class", "px-6 py-2.5 bg-primary text-on-primary hover:brightness-110 active:scale-95 rounded-xl text-xs font-bold shadow-md hover:shadow-lg transition-all duration-300 flex items-center gap-2 hover:scale-[1.02]");
            actions.AddMarkupContent(40, "<span class=\"material-symbols-outlined text-[16px]\">add</span>\r\n                ");
            actions.OpenElement(41, "span");
            actions.AddContent(42, Loc["Btn_Create"].Value);
            actions.CloseElement();
            actions.CloseElement();
            actions.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void Submit()
    {
        // A blank or whitespace-only name such as "   " leaves the dialog open with no result. A
        // non-blank name is returned untrimmed, so " Admin " comes back with its spaces.
        if (!string.IsNullOrWhiteSpace(RoleName))
            MudDialog.Close(DialogResult.Ok<string>(RoleName));
    }

    /// <summary>
    /// The caller's awaited dialog result comes back marked as cancelled and carries no role name.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();
}
