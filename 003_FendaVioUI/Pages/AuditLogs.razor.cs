/*
 * Renders an audit log page for signed-in users by building its render tree by hand: a header with
 * a back button, a search box, and a MudBlazor table that loads one page at a time from the
 * server. The table gets each page through ServerReload, which sends the current page, the page
 * size and the search text held in _searchString to the audit reader service. The search input
 * writes _searchString on every input event and, on each key release, asks the table captured in
 * _table to reload. Each row has a colored action badge and a button that opens a detail dialog
 * for that entry.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MudBlazor;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;
using FendaVio.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using FendaVio.UI.Dialogs;

namespace FendaVio.UI.Pages;

/// <summary>
/// The page renders only for authenticated users and is reached at /audit-logs.
/// </summary>
[Authorize]
[Route("/audit-logs")]
public class AuditLogs : ComponentBase
{
    /// <summary>
    /// Resource keys for the column headings, in display order. RenderHeaderCells walks this array
    /// by index, and RenderRow repeats the same keys as each cell's DataLabel. Adding a column
    /// means changing both this array and RenderRow. The last entry is right-aligned.
    /// </summary>
    private static readonly string[] ColumnKeys =
    {
        "Audit_ColTime",
        "Audit_ColUser",
        "Audit_ColAction",
        "Audit_ColEntity",
        "Audit_ColEntityId",
        "Audit_ColDesc",
        "Audit_ColIp",
        "Audit_ColDetail"
    };

    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private FendaVio.Shared.Services.IAuditReaderService AuditService { get; set; } = null!;
    [Inject] private Microsoft.Extensions.Localization.IStringLocalizer<FendaVio.Shared.Resources.SharedResource> Loc { get; set; } = null!;

    /// <summary>
    /// Filled by the reference capture in RenderLogCard once the table has rendered. It is null
    /// before then, so callers reach ReloadServerData through ?.
    /// </summary>
    private MudBlazor.MudTable<FendaVio.Shared.Models.AuditLog>? _table;
    /// <summary>
    /// Sent to the service on every reload. It starts empty rather than null, so the first load
    /// sends an empty filter.
    /// </summary>
    private string _searchString = "";

    /// <summary>
    /// Looks up a localized string by resource key. The localizer result converts implicitly to its
    /// text.
    /// </summary>
    private string Text(string key) => Loc[key];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, Text("Audit_PageTitle"))));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "space-y-8 pb-20");

        // Each section sits in its own region, so its inner sequence numbers can start again at 0
        // without clashing with this method's sequence numbers.
        builder.OpenRegion(4);
        RenderPageHeader(builder);
        builder.CloseRegion();

        builder.OpenRegion(5);
        RenderLogCard(builder);
        builder.CloseRegion();

        builder.CloseElement();
    }

    private void RenderPageHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col md:flex-row md:items-center justify-between gap-6 border-b border-outline-variant/10 pb-6");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex items-center gap-4.5");
        builder.AddMarkupContent(4, "<div class=\"w-14 h-14 rounded-2xl bg-primary/10 text-primary flex items-center justify-center shadow-inner\"><span class=\"material-symbols-outlined text-[28px] font-bold\">receipt_long</span></div>");
        builder.OpenElement(5, "div");
        builder.OpenElement(6, "h1");
        builder.AddAttribute(7, "class", "font-headline text-2xl font-black text-on-surface tracking-tight");
        builder.AddContent(8, Text("Audit_Header"));
        builder.CloseElement();
        builder.OpenElement(9, "p");
        builder.AddAttribute(10, "class", "text-xs text-on-surface-variant mt-1 font-semibold tracking-wide uppercase opacity-75");
        builder.AddContent(11, Text("Audit_Desc"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "flex items-center gap-3");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "px-5 py-2.5 bg-surface-container-low text-on-surface rounded-xl text-xs font-bold flex items-center border border-outline-variant/10 hover:bg-surface-container-high transition-all duration-300 hover:scale-[1.02] active:scale-95 shadow-sm");
        // Goes back to the application root.
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/")));
        builder.AddMarkupContent(17, "<span class=\"material-symbols-outlined mr-2 text-[16px]\">arrow_back</span>");
        builder.AddContent(18, Text("Audit_BtnBack"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderLogCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bg-surface-container-low dark:bg-[#1e1e1e] rounded-3xl border border-outline-variant/10 shadow-[0_12px_40px_rgba(0,0,0,0.03)] dark:shadow-[0_12px_40px_rgba(0,0,0,0.25)] overflow-hidden");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "px-6 py-5 border-b border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a] flex flex-col sm:flex-row justify-between items-start sm:items-center gap-4");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "flex items-center gap-2");
        builder.AddMarkupContent(6, "<span class=\"material-symbols-outlined text-primary text-[20px]\">history</span>");
        builder.OpenElement(7, "h3");
        builder.AddAttribute(8, "class", "font-headline text-sm font-bold text-on-surface uppercase tracking-wider");
        builder.AddContent(9, Text("Audit_CardTitle"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "relative w-full sm:w-64");
        builder.AddMarkupContent(12, "<span class=\"material-symbols-outlined absolute left-3.5 top-1/2 -translate-y-1/2 text-on-surface-variant/50 text-[18px]\">search</span>");
        builder.OpenElement(13, "input");
        builder.AddAttribute(14, "class", "w-full bg-surface-container-lowest dark:bg-[#121212] text-on-surface border border-outline-variant/10 focus:border-primary/50 focus:ring-2 focus:ring-primary/10 pl-10 pr-4 py-2 text-xs font-semibold transition-all rounded-xl placeholder:text-on-surface-variant/40");
        builder.AddAttribute(15, "placeholder", Text("Audit_SearchPlaceholder"));
        builder.AddAttribute(16, "type", "text");
        // Keyup follows the input event for the same keystroke, so the oninput binder below has
        // already stored the new text when the reload reads _searchString. Any key release
        // reloads, including arrow keys. Before the table exists, a completed task is returned.
        builder.AddAttribute(17, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, () => _table?.ReloadServerData() ?? Task.CompletedTask));
        // This is two-way binding done by hand. The value comes from _searchString, the oninput
        // binder writes it back, and SetUpdatesAttributeName marks "value" as updated by that
        // handler, so a re-render does not overwrite what the user is typing.
        builder.AddAttribute(18, "value", BindConverter.FormatValue(_searchString));
        builder.AddAttribute(19, "oninput", EventCallback.Factory.CreateBinder(this, value => _searchString = value, _searchString));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenComponent<MudTable<AuditLog>>(20);
        // With ServerData, the table asks ServerReload for each page instead of holding every row.
        // This happens on first render, on paging and on ReloadServerData.
        builder.AddComponentParameter(21, "ServerData", new Func<TableState, CancellationToken, Task<TableData<AuditLog>>>(ServerReload));
        builder.AddComponentParameter(22, "Dense", true);
        builder.AddComponentParameter(23, "Hover", true);
        builder.AddComponentParameter(24, "FixedHeader", true);
        builder.AddComponentParameter(25, "Height", "600px");
        builder.AddComponentParameter(26, "Striped", true);
        builder.AddComponentParameter(27, "Elevation", 0);
        builder.AddComponentParameter(28, "Class", "bg-transparent text-on-surface");
        builder.AddAttribute(29, "HeaderContent", (RenderFragment)RenderHeaderCells);
        // For each AuditLog the table supplies, builds a fragment that renders that entry's eight
        // cells.
        builder.AddAttribute(30, "RowTemplate", (RenderFragment<AuditLog>)(log => row => RenderRow(row, log)));
        builder.AddAttribute(31, "NoRecordsContent", (RenderFragment)(empty =>
        {
            empty.OpenElement(0, "div");
            empty.AddAttribute(1, "class", "px-6 py-12 text-center text-on-surface-variant opacity-50 text-xs font-bold uppercase tracking-wider dark:bg-[#1e1e1e]");
            empty.AddContent(2, Text("Audit_EmptyState"));
            empty.CloseElement();
        }));
        builder.AddAttribute(32, "LoadingContent", (RenderFragment)(loading =>
            loading.AddMarkupContent(0, "<div class=\"flex justify-center py-12 dark:bg-[#1e1e1e]\"><div class=\"w-8 h-8 border-3 border-primary border-t-transparent rounded-full animate-spin\"></div></div>")));
        builder.AddAttribute(33, "PagerContent", (RenderFragment)(pager =>
        {
            pager.OpenElement(0, "div");
            pager.AddAttribute(1, "class", "px-6 py-4 border-t border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a]");
            pager.OpenComponent<MudTablePager>(2);
            // MudTablePager fills these placeholders. For example, the second page of 57 items at
            // 10 rows per page reads "11-20 / 57".
            pager.AddComponentParameter(3, "InfoFormat", "{first_item}-{last_item} / {all_items}");
            pager.AddComponentParameter(4, "RowsPerPageString", Text("Audit_Pager"));
            pager.CloseComponent();
            pager.CloseElement();
        }));
        // Keeps the table instance so the search box can trigger reloads.
        builder.AddComponentReferenceCapture(34, table => _table = (MudTable<AuditLog>)table);
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Emits one MudTh per entry of ColumnKeys. Fixed sequence numbers inside a loop are allowed,
    /// because each iteration produces the same tree shape.
    /// </summary>
    private void RenderHeaderCells(RenderTreeBuilder builder)
    {
        for (var i = 0; i < ColumnKeys.Length; i++)
        {
            // The key is copied to a local so each heading fragment captures its own key. The
            // fragment runs later, when i already equals ColumnKeys.Length, so capturing i would
            // index past the end.
            var key = ColumnKeys[i];
            // Only the final Detail column (index 7) gets text-right, which lines it up with the
            // right-aligned button in RenderRow.
            var cellClass = "border-b border-outline-variant/10 px-6 py-4 bg-surface-container dark:bg-[#1a1a1a]"
                + (i == ColumnKeys.Length - 1 ? " text-right" : "");

            builder.OpenComponent<MudTh>(0);
            builder.AddComponentParameter(1, "Class", cellClass);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenElement(0, "span");
                cell.AddAttribute(1, "class", "font-bold uppercase tracking-wider text-[11px] text-on-surface-variant/70");
                cell.AddContent(2, Text(key));
                cell.CloseElement();
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Wraps one MudTd in a region at the caller's sequence number, so every cell can use inner
    /// sequence numbers 0 to 3 without conflict. DataLabel gives the cell its localized column
    /// name.
    /// </summary>
    private void RenderCell(RenderTreeBuilder builder, int sequence, string cellClass, string labelKey, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "Class", cellClass);
        builder.AddComponentParameter(2, "DataLabel", Text(labelKey));
        builder.AddAttribute(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The order of the RenderCell calls must match ColumnKeys, or cells will sit under the wrong
    /// headings.
    /// </summary>
    private void RenderRow(RenderTreeBuilder builder, AuditLog log)
    {
        // The timestamp is converted to the local time of the process running the component and
        // formatted with the current culture's short date and time pattern "g".
        RenderCell(builder, 0, "px-6 py-4 border-b border-outline-variant/5 dark:bg-[#1e1e1e] text-xs text-on-surface-variant font-medium", "Audit_ColTime",
            cell => cell.AddContent(0, log.Timestamp.ToLocalTime().ToString("g")));

        RenderCell(builder, 1, "px-6 py-4 border-b border-outline-variant/5 dark:bg-[#1e1e1e]", "Audit_ColUser", cell =>
        {
            cell.OpenElement(0, "div");
            cell.AddAttribute(1, "class", "flex items-center gap-2");
            cell.OpenElement(2, "div");
            cell.AddAttribute(3, "class", "w-6 h-6 rounded-full bg-primary/10 text-primary flex items-center justify-center text-[10px] font-bold");
            // The avatar shows the first character of the name in upper case, so "admin" shows
            // "A". A null or empty name shows "?", which also keeps Substring from running on an
            // empty string.
            cell.AddContent(4, string.IsNullOrEmpty(log.UserName) ? "?" : log.UserName.Substring(0, 1).ToUpper());
            cell.CloseElement();
            cell.OpenElement(5, "span");
            cell.AddAttribute(6, "class", "text-xs text-on-surface font-bold");
            cell.AddContent(7, log.UserName);
            cell.CloseElement();
            cell.CloseElement();
        });

        RenderCell(builder, 2, "px-6 py-4 border-b border-outline-variant/5 dark:bg-[#1e1e1e]", "Audit_ColAction", cell =>
        {
            cell.OpenElement(0, "span");
            // The badge colors come from GetChipBadgeClass, based on the action text.
            cell.AddAttribute(1, "class", "inline-flex items-center px-2.5 py-0.5 rounded-full text-[9px] font-black uppercase tracking-wider " + GetChipBadgeClass(log.Action));
            cell.AddContent(2, log.Action);
            cell.CloseElement();
        });

        RenderCell(builder, 3, "px-6 py-4 border-b border-outline-variant/5 dark:bg-[#1e1e1e]", "Audit_ColEntity", cell =>
        {
            cell.OpenElement(0, "span");
            cell.AddAttribute(1, "class", "inline-flex items-center px-2.5 py-1 rounded-lg bg-surface-container-lowest dark:bg-[#121212] border border-outline-variant/10 text-xs font-mono font-bold text-on-surface-variant");
            cell.AddContent(2, log.EntityName);
            cell.CloseElement();
        });

        RenderCell(builder, 4, "px-6 py-4 border-b border-outline-variant/5 dark:bg-[#1e1e1e] text-[10px] text-on-surface-variant opacity-60 font-mono", "Audit_ColEntityId",
            cell => cell.AddContent(0, log.EntityId));

        RenderCell(builder, 5, "px-6 py-4 border-b border-outline-variant/5 dark:bg-[#1e1e1e] text-xs text-on-surface-variant font-semibold", "Audit_ColDesc",
            cell => cell.AddContent(0, log.Description));

        RenderCell(builder, 6, "px-6 py-4 border-b border-outline-variant/5 dark:bg-[#1e1e1e] text-xs font-mono text-on-surface-variant font-medium", "Audit_ColIp",
            cell => cell.AddContent(0, log.IpAddress));

        RenderCell(builder, 7, "px-6 py-4 border-b border-outline-variant/5 dark:bg-[#1e1e1e] text-right", "Audit_ColDetail", cell =>
        {
            cell.OpenElement(0, "button");
            cell.AddAttribute(1, "class", "inline-flex items-center justify-center w-8 h-8 rounded-xl bg-primary/10 text-primary hover:bg-primary hover:text-white transition-all duration-300 hover:scale-105 active:scale-95 shadow-sm");
            // Each button's lambda captures its own row's log, so the dialog shows the entry that
            // was clicked.
            cell.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowDetails(log)));
            cell.AddAttribute(3, "title", Text("Audit_ColDetail"));
            cell.AddMarkupContent(4, "<span class=\"material-symbols-outlined text-[16px]\">info</span>");
            cell.CloseElement();
        });
    }

    /// <summary>
    /// On any exception, shows a snackbar with a localized prefix and the exception message. It
    /// then returns an empty page with TotalItems 0, so the table shows NoRecordsContent instead of
    /// failing the load.
    /// </summary>
    private async Task<MudBlazor.TableData<FendaVio.Shared.Models.AuditLog>> ServerReload(MudBlazor.TableState state, System.Threading.CancellationToken token)
    {
        try
        {
            // MudTable counts pages from zero and the service counts from one, so table page 0 at
            // size 10 asks for page 1 with 10 items.
            var response = await AuditService.GetLogsAsync(
                state.Page + 1,
                state.PageSize,
                _searchString,
                null,
                null);

            // TotalItems comes from the response's TotalCount rather than from Items, so the pager
            // can count pages beyond the one just loaded.
            return new MudBlazor.TableData<FendaVio.Shared.Models.AuditLog>
            {
                TotalItems = response.TotalCount,
                Items = response.Items
            };
        }
        catch (System.Exception ex)
        {
            Snackbar.Add(Loc["Audit_ErrorSnackbar"].ToString() + ex.Message, MudBlazor.Severity.Error);
            return new MudBlazor.TableData<FendaVio.Shared.Models.AuditLog> { TotalItems = 0, Items = new System.Collections.Generic.List<FendaVio.Shared.Models.AuditLog>() };
        }
    }

    private void OnSearch(string text)
    {
        _searchString = text;
        _table?.ReloadServerData();
    }

    /// <summary>
    /// Passes the entry to AuditLogDetailDialog under the parameter name "Log", which must match a
    /// parameter on that dialog. The dialog has no close button, closes on Escape, and stretches to
    /// full width up to the medium size. Only the opening is awaited, not the dialog's result.
    /// </summary>
    private async Task ShowDetails(FendaVio.Shared.Models.AuditLog log)
    {
        var parameters = new MudBlazor.DialogParameters
        {
            { "Log", log }
        };

        var options = new MudBlazor.DialogOptions
        {
            CloseButton = false,
            CloseOnEscapeKey = true,
            MaxWidth = MudBlazor.MaxWidth.Medium,
            FullWidth = true
        };

        await DialogService.ShowAsync<FendaVio.UI.Dialogs.AuditLogDetailDialog>(Loc["Audit_DialogTitle"].ToString(), parameters, options);
    }

    private MudBlazor.Color GetChipColor(string action)
    {
        return action?.ToUpper() switch
        {
            "LOGIN" => MudBlazor.Color.Success,
            "LOGOUT" => MudBlazor.Color.Info,
            "CREATE" or "INSERT" => MudBlazor.Color.Primary,
            "UPDATE" => MudBlazor.Color.Warning,
            "DELETE" => MudBlazor.Color.Error,
            _ => MudBlazor.Color.Default
        };
    }

    /// <summary>
    /// Maps the action to badge classes after upper-casing it, so "login" and "LOGIN" match. CREATE
    /// and INSERT share the primary style. A null or unrecognized action gets the neutral style.
    /// </summary>
    private string GetChipBadgeClass(string action)
    {
        return action?.ToUpper() switch
        {
            "LOGIN" => "bg-success/10 text-success border border-success/20",
            "LOGOUT" => "bg-info/10 text-info border border-info/20",
            "CREATE" or "INSERT" => "bg-primary/10 text-primary border border-primary/20",
            "UPDATE" => "bg-warning/10 text-warning border border-warning/20",
            "DELETE" => "bg-error/10 text-error border border-error/20",
            _ => "bg-surface-container-highest text-on-surface-variant border border-outline-variant/20",
        };
    }
}
