/*
 * Shows one audit log entry in a MudBlazor dialog that is read-only apart from its close controls.
 * The render tree is built by hand rather than from markup. BuildRenderTree opens a MudDialog and
 * passes three private render methods as its title, content and action fragments. The content
 * shows the action chip, the time, the user, the IP address and an optional description, then the
 * old and new values side by side. Both close controls call Cancel, so the dialog never returns a
 * value.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using FendaVio.Shared.Models;
using Microsoft.Extensions.Localization;
using FendaVio.Shared.Resources;

namespace FendaVio.UI.Dialogs;

[Authorize]
public class AuditLogDetailDialog : ComponentBase
{
    /// <summary>
    /// Dialog instance cascaded by MudBlazor. Cancel uses it to dismiss this dialog.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = null!;
    /// <summary>
    /// Must be set by the caller before the first render, because RenderContent reads Log's members
    /// without null checks.
    /// </summary>
    [Parameter] public AuditLog Log { get; set; } = null!;

    /// <summary>
    /// Sequence numbers are fixed literals, and each render method uses its own range (3–16,
    /// 18–103, 105–112). This keeps every position unique and stable across renders, which Blazor's
    /// diffing relies on.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "rounded-3xl overflow-hidden border border-outline-variant/10 shadow-2xl bg-surface-container-low dark:bg-[#121212]");
        builder.AddAttribute(2, "TitleContent", (RenderFragment)RenderTitle);
        // The gaps in these numbers (2, 17, 104) sit just below the range used by the matching
        // fragment method. When adding elements, keep the literals in increasing order and inside
        // that fragment's range.
        builder.AddAttribute(17, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(104, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderTitle(RenderTreeBuilder b)
    {
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "px-6 py-5 border-b border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a] flex items-center justify-between");

        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "flex items-center gap-2.5");
        // The icon is added as raw markup. The span's text is a Material Symbols ligature name,
        // which the icon font draws as a glyph.
        b.AddMarkupContent(7, "<span class=\"material-symbols-outlined text-primary text-[20px]\">history</span>\n");
        b.OpenElement(8, "h2");
        b.AddAttribute(9, "class", "font-headline text-sm font-bold text-on-surface uppercase tracking-wider");
        b.AddContent(10, Loc["AuditDtl_Title"].Value);
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(11, "\n");

        b.OpenElement(12, "button");
        b.AddAttribute(13, "type", "button");
        // The title's close button and the footer button share Cancel, so both produce the same
        // cancelled dialog result.
        b.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        b.AddAttribute(15, "class", "w-8 h-8 rounded-full hover:bg-surface-container-high dark:hover:bg-[#2c2c2c] flex items-center justify-center transition-all text-on-surface-variant hover:scale-105 active:scale-95");
        b.AddMarkupContent(16, "<span class=\"material-symbols-outlined text-[18px]\">close</span>");
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderContent(RenderTreeBuilder b)
    {
        b.OpenElement(18, "div");
        b.AddAttribute(19, "class", "p-6 space-y-6");

        // Summary card
        b.OpenElement(20, "div");
        b.AddAttribute(21, "class", "p-5 bg-surface-container-lowest dark:bg-[#1a1a1a] rounded-2xl border border-outline-variant/10 space-y-3.5 shadow-sm");

        b.OpenElement(22, "div");
        b.AddAttribute(23, "class", "grid grid-cols-1 md:grid-cols-2 gap-4 text-xs font-semibold text-on-surface-variant");

        b.OpenElement(24, "div");
        b.AddAttribute(25, "class", "flex items-center gap-2");
        b.OpenElement(26, "span");
        b.AddAttribute(27, "class", "text-on-surface-variant/50");
        b.AddContent(28, Loc["AuditDtl_Action"].Value);
        b.CloseElement();
        b.AddMarkupContent(29, "\n");
        b.OpenElement(30, "span");
        // The badge colour depends on the action text. An action like "Insert" is upper-cased to
        // "INSERT" and gets the same primary styling as "CREATE".
        b.AddAttribute(31, "class", "inline-flex items-center px-2.5 py-0.5 rounded-full text-[9px] font-black uppercase tracking-wider " + GetChipBadgeClass(Log.Action));
        b.AddContent(32, Log.Action);
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(33, "\n");

        b.OpenElement(34, "div");
        b.AddAttribute(35, "class", "flex items-center gap-2");
        b.OpenElement(36, "span");
        b.AddAttribute(37, "class", "text-on-surface-variant/50");
        b.AddContent(38, Loc["AuditDtl_Time"].Value);
        b.CloseElement();
        b.AddMarkupContent(39, "\n");
        b.OpenElement(40, "span");
        b.AddAttribute(41, "class", "text-on-surface font-bold");
        // The timestamp is converted with the time zone of the process running the component. It
        // is then formatted with the "g" pattern (short date plus short time) in the current
        // culture.
        b.AddContent(42, Log.Timestamp.ToLocalTime().ToString("g"));
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(43, "\n");

        b.OpenElement(44, "div");
        b.AddAttribute(45, "class", "flex items-center gap-2");
        b.OpenElement(46, "span");
        b.AddAttribute(47, "class", "text-on-surface-variant/50");
        b.AddContent(48, Loc["AuditDtl_User"].Value);
        b.CloseElement();
        b.AddMarkupContent(49, "\n");
        b.OpenElement(50, "span");
        b.AddAttribute(51, "class", "text-on-surface font-bold");
        b.AddContent(52, Log.UserName);
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(53, "\n");

        b.OpenElement(54, "div");
        b.AddAttribute(55, "class", "flex items-center gap-2");
        b.OpenElement(56, "span");
        b.AddAttribute(57, "class", "text-on-surface-variant/50");
        b.AddContent(58, Loc["AuditDtl_Ip"].Value);
        b.CloseElement();
        b.AddMarkupContent(59, "\n");
        b.OpenElement(60, "span");
        b.AddAttribute(61, "class", "text-on-surface font-mono font-bold");
        b.AddContent(62, Log.IpAddress);
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();

        // The description row is rendered only for non-null, non-empty text. Its sequence numbers
        // (63–71) are still fixed, so the diff can add or remove the row cleanly.
        if (!string.IsNullOrEmpty(Log.Description))
        {
            b.OpenElement(63, "div");
            b.AddAttribute(64, "class", "border-t border-outline-variant/5 pt-3 flex items-start gap-2 text-xs font-semibold text-on-surface-variant");
            b.OpenElement(65, "span");
            b.AddAttribute(66, "class", "text-on-surface-variant/50 shrink-0");
            b.AddContent(67, Loc["AuditDtl_Desc"].Value);
            b.CloseElement();
            b.AddMarkupContent(68, "\n");
            b.OpenElement(69, "span");
            b.AddAttribute(70, "class", "text-on-surface leading-relaxed");
            b.AddContent(71, Log.Description);
            b.CloseElement();
            b.CloseElement();
        }

        b.CloseElement();

        b.AddMarkupContent(72, "\n");

        // Old / new values
        b.OpenElement(73, "div");
        b.AddAttribute(74, "class", "grid grid-cols-1 md:grid-cols-2 gap-5");

        b.OpenElement(75, "div");
        b.AddAttribute(76, "class", "flex flex-col bg-surface-container-lowest dark:bg-[#1a1a1a] rounded-2xl border border-outline-variant/10 overflow-hidden shadow-sm");
        b.OpenElement(77, "div");
        b.AddAttribute(78, "class", "px-4 py-3 bg-error/5 border-b border-outline-variant/10 flex items-center gap-2 text-error");
        b.AddMarkupContent(79, "<span class=\"material-symbols-outlined text-[18px]\">remove_circle</span>\n");
        b.OpenElement(80, "h4");
        b.AddAttribute(81, "class", "text-xs font-bold uppercase tracking-wider");
        b.AddContent(82, Loc["AuditDtl_OldVals"].Value);
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(83, "\n");
        b.OpenElement(84, "div");
        b.AddAttribute(85, "class", "p-4 flex-1");
        b.OpenElement(86, "pre");
        b.AddAttribute(87, "class", "w-full text-[11px] font-mono font-bold text-error/90 dark:text-red-400 bg-surface-container dark:bg-[#121212] p-4 rounded-xl border border-outline-variant/5 overflow-x-auto whitespace-pre-wrap leading-relaxed min-h-[150px]");
        // Only null falls back to the localized no-change text. An empty string renders an empty
        // pre block.
        b.AddContent(88, Log.OldValues ?? Loc["AuditDtl_NoChange"].Value);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(89, "\n");

        b.OpenElement(90, "div");
        b.AddAttribute(91, "class", "flex flex-col bg-surface-container-lowest dark:bg-[#1a1a1a] rounded-2xl border border-outline-variant/10 overflow-hidden shadow-sm");
        b.OpenElement(92, "div");
        b.AddAttribute(93, "class", "px-4 py-3 bg-success/5 border-b border-outline-variant/10 flex items-center gap-2 text-success");
        b.AddMarkupContent(94, "<span class=\"material-symbols-outlined text-[18px]\">add_circle</span>\n");
        b.OpenElement(95, "h4");
        b.AddAttribute(96, "class", "text-xs font-bold uppercase tracking-wider");
        b.AddContent(97, Loc["AuditDtl_NewVals"].Value);
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(98, "\n");
        b.OpenElement(99, "div");
        b.AddAttribute(100, "class", "p-4 flex-1");
        b.OpenElement(101, "pre");
        b.AddAttribute(102, "class", "w-full text-[11px] font-mono font-bold text-success/90 dark:text-green-400 bg-surface-container dark:bg-[#121212] p-4 rounded-xl border border-outline-variant/5 overflow-x-auto whitespace-pre-wrap leading-relaxed min-h-[150px]");
        // Same null-only fallback as the old-values panel.
        b.AddContent(103, Log.NewValues ?? Loc["AuditDtl_NoChange"].Value);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();

        b.CloseElement();
    }

    private void RenderActions(RenderTreeBuilder b)
    {
        b.OpenElement(105, "div");
        b.AddAttribute(106, "class", "w-full px-6 py-4.5 border-t border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a] flex justify-end gap-3.5 items-center");
        b.OpenElement(107, "button");
        b.AddAttribute(108, "type", "button");
        b.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        b.AddAttribute(110, "class", "px-6 py-2.5 bg-primary text-on-primary hover:brightness-110 active:scale-95 rounded-xl text-xs font-bold shadow-md hover:shadow-lg transition-all duration-300 flex items-center gap-2 hover:scale-[1.02]");
        b.OpenElement(111, "span");
        b.AddContent(112, Loc["AuditDtl_BtnClose"].Value);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Dismisses the dialog as cancelled, with no data attached.
    /// </summary>
    private void Cancel()
    {
        MudDialog.Cancel();
    }

    /// <summary>
    /// Maps an action to Tailwind colour classes, ignoring case. A null action makes the switch
    /// input null and falls through to the neutral default, and so does any unlisted action such as
    /// "EXPORT".
    /// </summary>
    private string GetChipBadgeClass(string action) => action?.ToUpper() switch
    {
        "LOGIN" => "bg-success/10 text-success border border-success/20",
        "LOGOUT" => "bg-info/10 text-info border border-info/20",
        "CREATE" or "INSERT" => "bg-primary/10 text-primary border border-primary/20",
        "UPDATE" => "bg-warning/10 text-warning border border-warning/20",
        "DELETE" => "bg-error/10 text-error border border-error/20",
        _ => "bg-surface-container-highest text-on-surface-variant border border-outline-variant/20"
    };
}
