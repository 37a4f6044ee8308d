/*
 * Admin page that fetches email log entries from the "workflow" HTTP client and shows them in a
 * paged MudBlazor table, with a dialog that displays one entry's message body. OnInitializedAsync
 * and the refresh button both call LoadLogs, which replaces Logs and toggles Loading.
 * BuildRenderTree and its helper fragments read Logs, Loading, SelectedLog and DialogVisible on
 * every render. A row's detail button sets SelectedLog and DialogVisible, so the next render opens
 * the dialog for that entry. All markup is built in C# with RenderTreeBuilder, and each fragment
 * numbers its own sequence values from 0.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using FendaVio.Shared.Dtos;
using System.Net.Http.Json;

namespace FendaVio.UI.Pages.Admin;

/// <summary>
/// Both attributes apply: the first requires an authenticated user, and the second further limits
/// access to users in either the SuperAdmin or the Admin role.
/// </summary>
[Authorize]
[Authorize(Roles = "SuperAdmin, Admin")]
[Route("/admin/settings/email-logs")]
public class EmailLogs : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IHttpClientFactory HttpClientFactory { get; set; } = default!;
    [Inject] private Microsoft.Extensions.Localization.IStringLocalizer<Shared.Resources.SharedResource> Loc { get; set; } = null!;
    
    /// <summary>
    /// Passed as the table's Items on each render; LoadLogs replaces the whole list rather than
    /// changing it in place.
    /// </summary>
    private List<EmailLogDto> Logs = new();
    /// <summary>
    /// Starts true so the table shows its progress bar during the first render, before the initial
    /// fetch has finished.
    /// </summary>
    private bool Loading = true;

    protected override async Task OnInitializedAsync()
    {
        await LoadLogs();
    }

    private async Task LoadLogs()
    {
        // Set before the await so the table shows its progress bar during a refresh. The refresh
        // button's event callback renders once when the task yields and again when it completes.
        Loading = true;
        try
        {
            var client = HttpClientFactory.CreateClient("workflow");
            // A JSON null response becomes an empty list, so the table never receives null. If the
            // request throws, Logs keeps whatever it held before.
            Logs = await client.GetFromJsonAsync<List<EmailLogDto>>("api/email-logs") ?? new();
        }
        catch (Exception ex)
        {
            // Shows the localized load-error text followed by the exception message. No exception
            // propagates out of LoadLogs.
            Snackbar.Add(Loc["EmailLogs_LoadError"] + ": " + ex.Message, Severity.Error);
        }
        finally
        {
            // Runs on success and on failure, so the progress bar always clears.
            Loading = false;
        }
    }

    /// <summary>
    /// Together with SelectedLog, this is the only state the dialog reads; ShowBody sets both, and
    /// closing the dialog resets just this flag.
    /// </summary>
    private bool DialogVisible;
    private EmailLogDto? SelectedLog;

    private void ShowBody(EmailLogDto log)
    {
        SelectedLog = log;
        DialogVisible = true;
    }

    /// <summary>
    /// Applied to the inline MudDialog in RenderDialog. The built-in close button is off because
    /// RenderDialogTitle draws its own.
    /// </summary>
    private DialogOptions DialogOptions = new() 
    { 
        CloseButton = false, 
        MaxWidth = MaxWidth.ExtraLarge, 
        FullWidth = true
    };

    /// <summary>
    /// Shared by every header cell and data cell. Callers append extra classes, such as "
    /// text-right", by string concatenation.
    /// </summary>
    private const string HeaderCellClass = "border-b border-outline-variant/10 px-6 py-4 bg-surface-container dark:bg-[#1a1a1a]";
    private const string RowCellClass = "px-6 py-4 border-b border-outline-variant/5 dark:bg-[#1e1e1e]";

    /// <summary>
    /// Sequence numbers 0–8 are fixed per call site so the diff can match elements between renders.
    /// The dialog sits outside the container div and is rendered on every pass; DialogVisible
    /// decides whether it shows.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The PageTitle content is a separate fragment, so its own sequence starts again at 0.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, Loc["Page_EmailLogs_Title"].Value)));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "space-y-8 pb-20");
        builder.AddContent(4, RenderHeader);
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bg-surface-container-low dark:bg-[#1e1e1e] rounded-3xl border border-outline-variant/10 shadow-[0_12px_40px_rgba(0,0,0,0.03)] dark:shadow-[0_12px_40px_rgba(0,0,0,0.25)] overflow-hidden");
        builder.AddContent(7, RenderTable);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddContent(8, RenderDialog);
    }

    private void RenderHeader(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "flex flex-col md:flex-row md:items-center justify-between gap-6 border-b border-outline-variant/10 pb-6");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "flex items-center gap-4.5");
        b.AddMarkupContent(4, "<div class=\"w-14 h-14 rounded-2xl bg-primary/10 text-primary flex items-center justify-center shadow-inner\"><span class=\"material-symbols-outlined text-[28px] font-bold\">history</span></div>");
        b.OpenElement(5, "div");
        b.OpenElement(6, "h1");
        b.AddAttribute(7, "class", "font-headline text-2xl font-black text-on-surface tracking-tight");
        b.AddContent(8, Loc["EmailLogs_Header"].Value);
        b.CloseElement();
        b.OpenElement(9, "p");
        b.AddAttribute(10, "class", "text-xs text-on-surface-variant mt-1 font-semibold tracking-wide uppercase opacity-75");
        b.AddContent(11, Loc["EmailLogs_Desc"].Value);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(12, "div");
        b.AddAttribute(13, "class", "flex items-center gap-3");
        b.OpenElement(14, "button");
        b.AddAttribute(15, "class", "px-5 py-2.5 bg-surface-container-low text-on-surface rounded-xl text-xs font-bold flex items-center border border-outline-variant/10 hover:bg-surface-container-high transition-all duration-300 hover:scale-[1.02] active:scale-95 shadow-sm");
        // Passing this as the receiver makes the component re-render after LoadLogs runs, which
        // picks up the new Logs and Loading values.
        b.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadLogs));
        b.AddMarkupContent(17, "<span class=\"material-symbols-outlined mr-2 text-[16px]\">refresh</span>");
        b.AddContent(18, Loc["Btn_Refresh"].Value);
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderTable(RenderTreeBuilder b)
    {
        // Items and Loading are read from the fields at render time, so each re-render passes the
        // table the current list and loading state.
        b.OpenComponent<MudTable<EmailLogDto>>(0);
        b.AddComponentParameter(1, "Items", Logs);
        b.AddComponentParameter(2, "Hover", true);
        // Below this breakpoint, MudTable stacks each row's cells and labels them with the
        // DataLabel values that DataCell sets.
        b.AddComponentParameter(3, "Breakpoint", Breakpoint.Sm);
        b.AddComponentParameter(4, "Loading", Loading);
        b.AddComponentParameter(5, "LoadingProgressColor", Color.Primary);
        b.AddComponentParameter(6, "Elevation", 0);
        b.AddComponentParameter(7, "Dense", true);
        b.AddComponentParameter(8, "Square", true);
        b.AddComponentParameter(9, "Class", "bg-transparent text-on-surface");
        b.AddComponentParameter(10, "HeaderContent", (RenderFragment)RenderTableHeader);
        b.AddComponentParameter(11, "RowTemplate", (RenderFragment<EmailLogDto>)RenderRow);
        b.AddComponentParameter(12, "PagerContent", (RenderFragment)RenderPager);
        b.CloseComponent();
    }

    private void RenderTableHeader(RenderTreeBuilder b)
    {
        b.AddContent(0, HeaderCell("EmailLogs_Date", HeaderCellClass));
        b.AddContent(1, HeaderCell("EmailLogs_Recipient", HeaderCellClass));
        b.AddContent(2, HeaderCell("EmailLogs_Subject", HeaderCellClass));
        b.AddContent(3, HeaderCell("EmailLogs_Status", HeaderCellClass));
        // Only the action column is right-aligned, matching the detail button cell in RenderRow.
        b.AddContent(4, HeaderCell("EmailLogs_Action", HeaderCellClass + " text-right"));
    }

    /// <summary>
    /// Returns a fragment rather than rendering directly, so the localized text is looked up only
    /// when the table renders its header.
    /// </summary>
    private RenderFragment HeaderCell(string textKey, string cellClass) => cell =>
    {
        cell.OpenComponent<MudTh>(0);
        cell.AddComponentParameter(1, "Class", cellClass);
        cell.AddComponentParameter(2, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(0, "span");
            content.AddAttribute(1, "class", "font-bold uppercase tracking-wider text-[11px] text-on-surface-variant/70");
            content.AddContent(2, Loc[textKey].Value);
            content.CloseElement();
        }));
        cell.CloseComponent();
    };

    /// <summary>
    /// MudTable calls this once per item; each cell lambda captures that row's log.
    /// </summary>
    private RenderFragment RenderRow(EmailLogDto log) => row =>
    {
        row.AddContent(0, DataCell(RowCellClass + " text-xs text-on-surface-variant font-medium", "EmailLogs_Date",
            content => content.AddContent(0, log.SentAt.ToLocalTime().ToString("g"))));
        row.AddContent(1, DataCell(RowCellClass + " text-xs text-on-surface font-semibold", "EmailLogs_Recipient",
            content => content.AddContent(0, log.To)));
        row.AddContent(2, DataCell(RowCellClass + " text-xs text-on-surface-variant font-medium", "EmailLogs_Subject",
            content => content.AddContent(0, log.Subject)));
        row.AddContent(3, DataCell(RowCellClass, "EmailLogs_Status",
            content => RenderStatus(content, log)));
        // A null label key means the action cell gets no DataLabel, so it shows no caption in the
        // stacked layout.
        row.AddContent(4, DataCell(RowCellClass + " text-right", null,
            content => RenderDetailButton(content, log)));
    };

    private RenderFragment DataCell(string cellClass, string? labelKey, RenderFragment content) => cell =>
    {
        cell.OpenComponent<MudTd>(0);
        cell.AddComponentParameter(1, "Class", cellClass);
        // When no key is given, the parameter is left out entirely instead of being set to an
        // empty string.
        if (labelKey != null)
        {
            cell.AddComponentParameter(2, "DataLabel", Loc[labelKey].Value);
        }
        cell.AddComponentParameter(3, "ChildContent", content);
        cell.CloseComponent();
    };

    /// <summary>
    /// The two branches use separate sequence ranges (0–2 and 3–6), so a change of status swaps the
    /// badge element rather than patching it.
    /// </summary>
    private void RenderStatus(RenderTreeBuilder b, EmailLogDto log)
    {
        if (log.Success)
        {
            b.OpenElement(0, "span");
            b.AddAttribute(1, "class", "inline-flex items-center px-2.5 py-0.5 rounded-full text-[10px] font-bold uppercase tracking-wide bg-success/10 text-success border border-success/20");
            b.AddContent(2, Loc["EmailLogs_Success"].Value);
            b.CloseElement();
        }
        else
        {
            b.OpenElement(3, "span");
            b.AddAttribute(4, "class", "inline-flex items-center px-2.5 py-0.5 rounded-full text-[10px] font-bold uppercase tracking-wide bg-error/10 text-error border border-error/20");
            // The failure reason appears only as the badge's hover tooltip.
            b.AddAttribute(5, "title", log.ErrorMessage);
            b.AddContent(6, Loc["EmailLogs_Error"].Value);
            b.CloseElement();
        }
    }

    private void RenderDetailButton(RenderTreeBuilder b, EmailLogDto log)
    {
        b.OpenElement(0, "button");
        b.AddAttribute(1, "class", "inline-flex items-center justify-center w-8 h-8 rounded-xl bg-primary/10 text-primary hover:bg-primary hover:text-white transition-all duration-300 hover:scale-105 active:scale-95 shadow-sm");
        // The lambda captures this row's log, so each button opens the dialog for its own entry.
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowBody(log)));
        b.AddAttribute(3, "title", Loc["EmailLogs_Detail"].Value);
        b.AddMarkupContent(4, "<span class=\"material-symbols-outlined text-[16px]\">visibility</span>");
        b.CloseElement();
    }

    private void RenderPager(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "px-6 py-4 border-t border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a]");
        b.OpenComponent<MudTablePager>(2);
        // MudTablePager replaces the placeholders; for example, the first page of 42 items at 10
        // rows per page reads "1-10 / 42".
        b.AddComponentParameter(3, "InfoFormat", "{first_item}-{last_item} / {all_items}");
        b.AddComponentParameter(4, "RowsPerPageString", Loc["Table_RowsPerPage"].Value);
        b.CloseComponent();
        b.CloseElement();
    }

    private void RenderDialog(RenderTreeBuilder b)
    {
        // The dialog is declared inline and driven by parameters rather than opened through a
        // dialog service.
        b.OpenComponent<MudDialog>(0);
        b.AddComponentParameter(1, "Options", DialogOptions);
        b.AddComponentParameter(2, "Class", "rounded-3xl overflow-hidden border border-outline-variant/10 shadow-2xl bg-surface-container-low dark:bg-[#121212]");
        b.AddComponentParameter(3, "Visible", DialogVisible);
        // Writes the new visibility back into DialogVisible when MudDialog changes it itself,
        // keeping the field and the dialog in step.
        b.AddComponentParameter(4, "VisibleChanged", EventCallback.Factory.Create<bool>(this, visible => { DialogVisible = visible; }));
        b.AddComponentParameter(5, "TitleContent", (RenderFragment)RenderDialogTitle);
        b.AddComponentParameter(6, "DialogContent", (RenderFragment)RenderDialogContent);
        b.AddComponentParameter(7, "DialogActions", (RenderFragment)RenderDialogActions);
        b.CloseComponent();
    }

    private void RenderDialogTitle(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "px-6 py-5 border-b border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a] flex items-center justify-between");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "flex items-center gap-2.5");
        b.AddMarkupContent(4, "<span class=\"material-symbols-outlined text-primary text-[20px]\">mail</span>");
        b.OpenElement(5, "h2");
        b.AddAttribute(6, "class", "font-headline text-sm font-bold text-on-surface uppercase tracking-wider truncate max-w-lg");
        // Before any row is selected, SelectedLog is null and the heading renders empty.
        b.AddContent(7, SelectedLog?.Subject);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(8, "button");
        b.AddAttribute(9, "type", "button");
        // Hides the dialog but keeps SelectedLog, so the last entry stays set until another row is
        // chosen.
        b.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { DialogVisible = false; }));
        b.AddAttribute(11, "class", "w-8 h-8 rounded-full hover:bg-surface-container-high dark:hover:bg-[#2c2c2c] flex items-center justify-center transition-all text-on-surface-variant hover:scale-105 active:scale-95");
        b.AddMarkupContent(12, "<span class=\"material-symbols-outlined text-[18px]\">close</span>");
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderDialogContent(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "p-6");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "max-h-[500px] overflow-y-auto p-5 bg-surface-container-lowest dark:bg-[#1a1a1a] rounded-2xl border border-outline-variant/10 shadow-sm leading-relaxed text-sm text-on-surface");
        // MarkupString inserts raw HTML, so the body first goes through a new HtmlSanitizer with
        // its default settings. A null body or no selection yields an empty string.
        b.AddContent(4, (MarkupString)new Ganss.Xss.HtmlSanitizer().Sanitize(SelectedLog?.Body ?? ""));
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderDialogActions(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "w-full px-6 py-4.5 border-t border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a] flex justify-end gap-3.5 items-center");
        b.OpenElement(2, "button");
        b.AddAttribute(3, "type", "button");
        // Does the same as the close icon in the title bar.
        b.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { DialogVisible = false; }));
        b.AddAttribute(5, "class", "px-6 py-2.5 bg-primary text-on-primary hover:brightness-110 active:scale-95 rounded-xl text-xs font-bold shadow-md hover:shadow-lg transition-all duration-300 flex items-center gap-2 hover:scale-[1.02]");
        b.OpenElement(6, "span");
        b.AddContent(7, Loc["Btn_Close"].Value);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }
}
