/*
 * Renders an admin-only tenant dashboard from an identity API: a header with a refresh button,
 * then either a spinner or three summary cards and a tenant table. BuildRenderTree writes the
 * markup by hand and hands the table's header and rows to RenderTableHeader and RenderTenantRow.
 * LoadData fills Tenants and TotalActiveUsers and switches _loading around the requests. It runs
 * on initialization, from the refresh button, and after the manage dialog closes. OpenLimitDialog
 * passes a row's Tenant instance to a dialog and, on confirmation, PUTs that same instance back
 * before reloading.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using FendaVio.Shared.Resources;
using System.Net.Http.Json;
using FendaVio.Shared.Models;
using FendaVio.UI.Components.SaaS;

namespace FendaVio.UI.Pages.Saas;

/// <summary>
/// The plain attribute only requires a signed-in user. The Roles attribute narrows access to users
/// in either listed role, because a comma-separated Roles value means any one of them.
/// </summary>
[Authorize]
[Authorize(Roles = "SuperAdmin, Admin")]
[Route("/saas-dashboard")]
public class SaasDashboard : ComponentBase
{
    /// <summary>
    /// Class strings shared by all three summary cards and all five header cells, so a style change
    /// is made once.
    /// </summary>
    private const string CardClass = "bg-surface-container-low p-6 rounded-xl border border-outline-variant/10 shadow-[0_8px_30px_rgb(0,0,0,0.04)] dark:shadow-[0_8px_30px_rgb(0,0,0,0.2)] flex items-center gap-4";
    private const string CardLabelClass = "text-xs font-bold text-on-surface-variant uppercase tracking-widest block mb-0.5";
    private const string CardValueClass = "text-2xl font-extrabold text-on-surface";
    private const string HeaderCellClass = "px-6 py-4 font-bold text-[10px] uppercase tracking-wider text-on-surface-variant/70 border-b border-outline-variant/10";

    /// <summary>
    /// Assigned by dependency injection before any lifecycle method runs; the null! initializers
    /// only silence nullable warnings.
    /// </summary>
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IHttpClientFactory ClientFactory { get; set; } = null!;

    /// <summary>
    /// Starts empty so a render before loading completes reads a count of 0. LoadData replaces the
    /// whole list rather than editing it.
    /// </summary>
    private List<Tenant> Tenants = new();
    /// <summary>
    /// Starts true so the first render, which happens while OnInitializedAsync is still awaiting,
    /// shows the spinner instead of empty cards.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Comes from the stats endpoint, not from Tenants. It keeps its previous value when that call
    /// returns null or fails.
    /// </summary>
    private int TotalActiveUsers;

    /// <summary>
    /// Sequence numbers are fixed literals because Blazor diffs frames by sequence. Reusing or
    /// computing them would break diffing, so new frames need new unique numbers within the same
    /// builder.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The page title is the localized title followed by a fixed suffix.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, Loc["SaasDashboard_PageTitle"].Value);
            title.AddContent(3, " - FendaVio");
        }));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "space-y-8 pb-20");

        // Page header with refresh button
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "flex flex-col md:flex-row md:items-end justify-between gap-4");
        builder.OpenElement(8, "div");
        builder.OpenElement(9, "h1");
        builder.AddAttribute(10, "class", "font-headline text-3xl font-bold text-on-surface tracking-tight");
        builder.AddContent(11, Loc["SaasDashboard_PageHeader"].Value);
        builder.CloseElement();
        builder.OpenElement(12, "p");
        builder.AddAttribute(13, "class", "text-sm text-on-surface-variant mt-1 font-medium");
        builder.AddContent(14, Loc["SaasDashboard_PageDesc"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "flex items-center gap-3");
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "class", "px-4 py-2 bg-surface-container-lowest text-on-surface rounded-lg text-sm font-semibold flex items-center border border-outline-variant hover:bg-surface-container-low transition-colors shadow-sm");
        // Creating the callback with this as receiver makes Blazor re-render when LoadData yields
        // and again when it finishes. The spinner therefore appears during a refresh, and the
        // mouse event arguments are ignored.
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadData));
        builder.AddMarkupContent(20, "<span class=\"material-symbols-outlined mr-2 text-[18px]\">refresh</span> ");
        builder.AddContent(21, Loc["SaasDashboard_Refresh"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Either the spinner or the whole data section is emitted, never both. The header and
        // refresh button stay visible in both cases.
        if (_loading)
        {
            builder.AddMarkupContent(22, "<div class=\"flex justify-center py-20\"><div class=\"w-10 h-10 border-4 border-primary border-t-transparent rounded-full animate-spin\"></div></div>");
        }
        else
        {
            // Summary cards
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "grid grid-cols-1 md:grid-cols-3 gap-6");

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", CardClass);
            builder.AddMarkupContent(27, "<div class=\"w-12 h-12 rounded-full bg-primary-container/20 flex items-center justify-center text-primary border border-primary/10\"><span class=\"material-symbols-outlined\">corporate_fare</span></div>");
            builder.OpenElement(28, "div");
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", CardLabelClass);
            builder.AddContent(31, Loc["SaasDashboard_TotalTenants"].Value);
            builder.CloseElement();
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "class", CardValueClass);
            // Counts every tenant in the list, active or not.
            builder.AddContent(34, Tenants.Count);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", CardClass);
            builder.AddMarkupContent(37, "<div class=\"w-12 h-12 rounded-full bg-success/20 flex items-center justify-center text-success border border-success/10\"><span class=\"material-symbols-outlined\">supervisor_account</span></div>");
            builder.OpenElement(38, "div");
            builder.OpenElement(39, "span");
            builder.AddAttribute(40, "class", CardLabelClass);
            builder.AddContent(41, Loc["SaasDashboard_TotalActiveUsers"].Value);
            builder.CloseElement();
            builder.OpenElement(42, "span");
            builder.AddAttribute(43, "class", CardValueClass);
            builder.AddContent(44, TotalActiveUsers);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", CardClass);
            builder.AddMarkupContent(47, "<div class=\"w-12 h-12 rounded-full bg-warning/20 flex items-center justify-center text-warning border border-warning/10\"><span class=\"material-symbols-outlined\">payments</span></div>");
            builder.OpenElement(48, "div");
            builder.OpenElement(49, "span");
            builder.AddAttribute(50, "class", CardLabelClass);
            builder.AddContent(51, Loc["SaasDashboard_EstMonthlyRev"].Value);
            builder.CloseElement();
            builder.OpenElement(52, "span");
            builder.AddAttribute(53, "class", CardValueClass);
            // The currency sign is emitted separately and the figure is a flat 1000 per tenant,
            // inactive ones included. For example, 7 tenants show as ₺ followed by 7000.
            builder.AddMarkupContent(54, "₺");
            builder.AddContent(55, Tenants.Count * 1000);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // Tenant list
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "bg-surface-container-low rounded-xl border border-outline-variant/10 shadow-[0_8px_30px_rgb(0,0,0,0.04)] dark:shadow-[0_8px_30px_rgb(0,0,0,0.2)] overflow-hidden");
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "px-6 py-4 border-b border-outline-variant/10 bg-slate-50/50 dark:bg-slate-900/50 flex items-center gap-2");
            builder.AddMarkupContent(60, "<span class=\"material-symbols-outlined text-primary\">domain</span>");
            builder.OpenElement(61, "h3");
            builder.AddAttribute(62, "class", "font-headline text-base font-bold text-on-surface");
            builder.AddContent(63, Loc["SaasDashboard_TenantListTitle"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "overflow-x-auto");
            // MudTable renders Tenants directly. Below Breakpoint.Sm it stacks each row and uses
            // each cell's DataLabel as the label.
            builder.OpenComponent<MudTable<Tenant>>(66);
            builder.AddComponentParameter(67, "Items", Tenants);
            builder.AddComponentParameter(68, "Hover", true);
            builder.AddComponentParameter(69, "Breakpoint", Breakpoint.Sm);
            builder.AddComponentParameter(70, "Class", "bg-transparent text-on-surface");
            builder.AddComponentParameter(71, "HeaderContent", (RenderFragment)RenderTableHeader);
            // The RenderFragment<Tenant> receives each tenant and returns a fragment that calls
            // RenderTenantRow with that row's builder.
            builder.AddComponentParameter(72, "RowTemplate", (RenderFragment<Tenant>)(tenant => row => RenderTenantRow(row, tenant)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Emits the five header cells in the same order as the five cells in RenderTenantRow. Adding
    /// or moving a column needs a matching change in both methods.
    /// </summary>
    private void RenderTableHeader(RenderTreeBuilder header)
    {
        header.OpenComponent<MudTh>(0);
        header.AddComponentParameter(1, "Class", HeaderCellClass);
        header.AddAttribute(2, "ChildContent", (RenderFragment)(cell => cell.AddContent(3, Loc["SaasDashboard_TenantName"].Value)));
        header.CloseComponent();

        header.OpenComponent<MudTh>(4);
        header.AddComponentParameter(5, "Class", HeaderCellClass);
        header.AddAttribute(6, "ChildContent", (RenderFragment)(cell => cell.AddContent(7, Loc["SaasDashboard_Status"].Value)));
        header.CloseComponent();

        header.OpenComponent<MudTh>(8);
        header.AddComponentParameter(9, "Class", HeaderCellClass);
        header.AddAttribute(10, "ChildContent", (RenderFragment)(cell => cell.AddContent(11, Loc["SaasDashboard_UserLimit"].Value)));
        header.CloseComponent();

        header.OpenComponent<MudTh>(12);
        header.AddComponentParameter(13, "Class", HeaderCellClass);
        header.AddAttribute(14, "ChildContent", (RenderFragment)(cell => cell.AddContent(15, Loc["SaasDashboard_CreatedAt"].Value)));
        header.CloseComponent();

        header.OpenComponent<MudTh>(16);
        // The actions header is right-aligned to sit over the right-aligned button cell.
        header.AddComponentParameter(17, "Class", HeaderCellClass + " text-right");
        header.AddAttribute(18, "ChildContent", (RenderFragment)(cell => cell.AddContent(19, Loc["SaasDashboard_Actions"].Value)));
        header.CloseComponent();
    }

    /// <summary>
    /// The DataLabel values are fixed literals rather than localized keys, so the stacked
    /// narrow-screen layout shows them unchanged in every language.
    /// </summary>
    private void RenderTenantRow(RenderTreeBuilder row, Tenant tenant)
    {
        row.OpenComponent<MudTd>(0);
        row.AddComponentParameter(1, "DataLabel", "Ad");
        row.AddComponentParameter(2, "Class", "px-6 py-4 font-semibold text-on-surface text-xs border-b border-outline-variant/10");
        row.AddAttribute(3, "ChildContent", (RenderFragment)(cell => cell.AddContent(4, tenant.Name)));
        row.CloseComponent();

        row.OpenComponent<MudTd>(5);
        row.AddComponentParameter(6, "DataLabel", "Durum");
        row.AddComponentParameter(7, "Class", "px-6 py-4 text-xs border-b border-outline-variant/10");
        row.AddAttribute(8, "ChildContent", (RenderFragment)(cell =>
        {
            // Active tenants get a success-colored badge with a pulsing dot. Every other tenant
            // gets an error-colored badge with a static dot.
            if (tenant.IsActive)
            {
                cell.OpenElement(9, "span");
                cell.AddAttribute(10, "class", "inline-flex items-center px-2.5 py-0.5 rounded-full text-[10px] font-bold uppercase tracking-wider bg-success/10 text-success border border-success/20");
                cell.AddMarkupContent(11, "<span class=\"w-1.5 h-1.5 rounded-full bg-success mr-1.5 animate-pulse\"></span> ");
                cell.AddContent(12, Loc["SaasDashboard_Active"].Value);
                cell.CloseElement();
            }
            else
            {
                cell.OpenElement(13, "span");
                cell.AddAttribute(14, "class", "inline-flex items-center px-2.5 py-0.5 rounded-full text-[10px] font-bold uppercase tracking-wider bg-error/10 text-error border border-error/20");
                cell.AddMarkupContent(15, "<span class=\"w-1.5 h-1.5 rounded-full bg-error mr-1.5\"></span> ");
                cell.AddContent(16, Loc["SaasDashboard_Passive"].Value);
                cell.CloseElement();
            }
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(17);
        row.AddComponentParameter(18, "DataLabel", "Limit");
        row.AddComponentParameter(19, "Class", "px-6 py-4 text-on-surface-variant text-xs font-bold border-b border-outline-variant/10");
        // MaxUsers is shown as stored, with no formatting.
        row.AddAttribute(20, "ChildContent", (RenderFragment)(cell => cell.AddContent(21, tenant.MaxUsers)));
        row.CloseComponent();

        row.OpenComponent<MudTd>(22);
        row.AddComponentParameter(23, "DataLabel", "Tarih");
        row.AddComponentParameter(24, "Class", "px-6 py-4 text-on-surface-variant text-xs border-b border-outline-variant/10");
        // ToShortDateString uses the current culture, so the date format follows the user's
        // culture settings.
        row.AddAttribute(25, "ChildContent", (RenderFragment)(cell => cell.AddContent(26, tenant.CreatedAt.ToShortDateString())));
        row.CloseComponent();

        row.OpenComponent<MudTd>(27);
        row.AddComponentParameter(28, "DataLabel", "İşlemler");
        row.AddComponentParameter(29, "Class", "px-6 py-4 text-right border-b border-outline-variant/10");
        row.AddAttribute(30, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(31, "button");
            cell.AddAttribute(32, "class", "px-3.5 py-1.5 bg-primary text-on-primary rounded-lg text-xs font-bold hover:brightness-110 active:scale-95 transition-all shadow-sm inline-flex items-center gap-1.5");
            // The lambda captures this row's tenant, so each button opens the dialog for its own
            // tenant.
            cell.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenLimitDialog(tenant)));
            cell.AddMarkupContent(34, "<span class=\"material-symbols-outlined text-[14px]\">settings</span> ");
            cell.AddContent(35, Loc["SaasDashboard_Manage"].Value);
            cell.CloseElement();
        }));
        row.CloseComponent();
    }

    /// <summary>
    /// Blazor renders once while this await is pending and again after it completes, which is why
    /// _loading starts true.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadData();
    }

    /// <summary>
    /// Sets _loading first so a re-render during the awaits shows the spinner. It then fetches the
    /// tenant list and the stats one after the other on the same "identity" client. If the list
    /// call throws, the stats call is skipped and both fields keep their old values. The finally
    /// block clears _loading on success and on failure alike.
    /// </summary>
    private async Task LoadData()
    {
        _loading = true;
        try
        {
            var client = ClientFactory.CreateClient("identity");
            var data = await client.GetFromJsonAsync<List<Tenant>>("api/identity/tenants");
            // A null result, such as a JSON null body, leaves the previous list in place instead
            // of clearing it.
            if (data != null) Tenants = data;
            var stats = await client.GetFromJsonAsync<DashboardStats>("api/identity/tenants/stats");
            if (stats != null) TotalActiveUsers = stats.TotalUsers;
        }
        catch (Exception ex)
        {
            // The exception message is appended directly after the localized prefix with no
            // separator, so any spacing must come from the resource text.
            Snackbar.Add($"{Loc["SaasDashboard_Error"]}{ex.Message}", Severity.Error);
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Shows TenantLimitDialog for one tenant and waits for it to close. A confirmed result is sent
    /// to the API, and a cancel leads to a reload.
    /// </summary>
    private async Task OpenLimitDialog(Tenant tenant)
    {
        // The key "Tenant" must match the dialog's parameter name, or the dialog does not receive
        // the instance.
        var parameters = new DialogParameters { ["Tenant"] = tenant };
        var dialog = await DialogService.ShowAsync<TenantLimitDialog>(Loc["SaasDashboard_ManageTenant"], parameters);
        // Completes only when the dialog closes, whether by confirm or cancel.
        var result = await dialog.Result;

        // The PUT body is the same Tenant instance handed to the dialog, so whatever state that
        // instance holds after the dialog is what gets saved.
        if (result != null && !result.Canceled)
        {
            try
            {
                var client = ClientFactory.CreateClient("identity");
                // The tenant's Id in the URL selects the record and the whole object goes in the
                // JSON body.
                var response = await client.PutAsJsonAsync($"api/identity/tenants/{tenant.Id}", tenant);

                // Only a success status reloads the list. A non-success status just shows the
                // failure message and leaves the table as it was.
                if (response.IsSuccessStatusCode)
                {
                    Snackbar.Add(Loc["SaasDashboard_TenantUpdated"], Severity.Success);
                    await LoadData();
                }
                else
                {
                    Snackbar.Add(Loc["SaasDashboard_UpdateFailed"], Severity.Error);
                }
            }
            catch (Exception ex)
            {
                // Network or serialization exceptions show the failure text followed by the
                // exception message, separated by a space.
                Snackbar.Add($"{Loc["SaasDashboard_UpdateFailed"]} {ex.Message}", Severity.Error);
            }
        }
        else
        {
            // On cancel the list is reloaded from the server. When that returns data, the Tenants
            // list is replaced, so changes left on the in-memory instance no longer show in the
            // table.
            await LoadData();
        }
    }
}
