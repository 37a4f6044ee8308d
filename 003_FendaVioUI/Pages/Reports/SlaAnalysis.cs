/*
 * Renders an authorized SLA report page at /reports/sla by building its markup by hand in
 * BuildRenderTree. While a load is pending it shows a spinner; otherwise it shows three summary
 * cards, a bar chart of the ten slowest steps and a sortable, filterable grid of per-step
 * durations. OnInitializedAsync reads the user's role, fetches tenants for SuperAdmin users and
 * then calls LoadData. LoadData fetches SlaReportDto rows from the reporting API and rebuilds
 * Items, the chart arrays and _maxAvgDuration, which the render and helper methods read. The
 * tenant picker reloads through the SelectedTenant setter, and the refresh button calls LoadData
 * directly; _loadRun lets only the newest load write results.
 */
using System.Linq.Expressions;
using System.Net.Http.Json;
using MudBlazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using FendaVio.Shared.Resources;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;

namespace FendaVio.UI.Pages.Reports
{
    /// <summary>
    /// Authorize requires an authenticated user for this routed component; the SuperAdmin check
    /// that controls tenant filtering is a separate role test in OnInitializedAsync.
    /// </summary>
    [Authorize]
    [Route("/reports/sla")]
    public class SlaAnalysis : ComponentBase
    {
        // --- Service Injection ---
        [Inject] private IStringLocalizer<SharedResource> Loc { get; set; }
        /// <summary>
        /// Read once, in OnInitializedAsync, to decide isSuperAdmin.
        /// </summary>
        [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; }
        [Inject] private ISnackbar Snackbar { get; set; }
        /// <summary>
        /// Two named clients come from this factory: "identity" for the tenant list and "reporting"
        /// for the SLA rows.
        /// </summary>
        [Inject] private IHttpClientFactory ClientFactory { get; set; }
        
        // --- State Variables ---
        private List<SlaReportDto> Items = new();
        /// <summary>
        /// Starts true so the first render, which can happen before OnInitializedAsync finishes,
        /// shows the spinner instead of an empty report.
        /// </summary>
        private bool _loading = true;
        /// <summary>
        /// Example: picking tenant A starts run 1 and tenant B starts run 2; if run 1's response
        /// arrives afterwards, its copy (1) no longer equals _loadRun (2), so it is dropped.
        /// </summary>
        private int _loadRun; // the latest load; an older one's answer is stale
        /// <summary>
        /// Set from the SuperAdmin role; decides both whether tenants are fetched and whether the
        /// tenant picker is rendered.
        /// </summary>
        private bool isSuperAdmin;
        
        // Chart data
        private List<ChartSeries<double>> _chartSeries = new();
        private string[] _chartLabels = Array.Empty<string>();
        /// <summary>
        /// Largest average duration among Items, used as the 100% mark for the progress bars; it
        /// starts at 1 and is never set to zero or below, so GetProgressValue never divides by
        /// zero. A load that returns no rows leaves the previous value in place.
        /// </summary>
        private double _maxAvgDuration = 1;
        
        /// <summary>
        /// Backing field for SelectedTenant; null means no tenant filter, so the request carries no
        /// tenantId.
        /// </summary>
        private Tenant _selectedTenant;
        /// <summary>
        /// Stays empty for users without the SuperAdmin role and when the tenant request throws,
        /// leaving the picker nothing to suggest.
        /// </summary>
        private List<Tenant> Tenants = new();

        // --- Layout ---
        private const string CardClass = "bg-surface-container-low dark:bg-[#1e1e1e] p-6 rounded-3xl border border-outline-variant/10 shadow-[0_12px_40px_rgba(0,0,0,0.03)] dark:shadow-[0_12px_40px_rgba(0,0,0,0.25)] flex items-center gap-4 transition-all duration-300 hover:scale-[1.02]";
        private const string CardLabelClass = "text-xs font-bold text-on-surface-variant uppercase tracking-widest block mb-0.5";
        private const string HeaderCellClass = "px-6 py-4 bg-surface-container dark:bg-[#1a1a1a] border-b border-outline-variant/10";

        /// <summary>
        /// Returns a header template that ignores the header context and writes the label inside a
        /// styled span; AddMarkupContent inserts the label as raw markup, and each call below
        /// passes a literal.
        /// </summary>
        private static RenderFragment<HeaderContext<SlaReportDto>> ColumnHeader(string label) =>
            _ => header => header.AddMarkupContent(0,
                $"<span class=\"font-bold uppercase tracking-wider text-[11px] text-on-surface-variant/70\">{label}</span>");

        /// <summary>
        /// Each integer argument is a sequence number that Blazor uses to match frames between
        /// renders, so it must stay fixed for its call site; gaps are allowed, and the branches
        /// below keep distinct numbers so toggling between spinner and report diffs correctly.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // PageTitle sets the browser tab title from the localized resource.
            builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, Loc["AppRepSla_Title"].Value)));
            builder.CloseComponent();

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "space-y-8 pb-20");

            // Header
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "flex flex-col md:flex-row md:items-center justify-between gap-6 border-b border-outline-variant/10 pb-6");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "flex items-center gap-4.5");
            builder.AddMarkupContent(10, "<div class=\"w-14 h-14 rounded-2xl bg-primary/10 text-primary flex items-center justify-center shadow-inner\"><span class=\"material-symbols-outlined text-[28px] font-bold\">timelapse</span></div>");
            builder.OpenElement(11, "div");
            builder.OpenElement(12, "h1");
            builder.AddAttribute(13, "class", "font-headline text-2xl font-black text-on-surface tracking-tight");
            builder.AddContent(14, Loc["AppRepSla_Header"].Value);
            builder.CloseElement();
            builder.OpenElement(16, "p");
            builder.AddAttribute(17, "class", "text-xs text-on-surface-variant mt-1 font-semibold tracking-wide uppercase opacity-75");
            builder.AddContent(18, Loc["AppRepSla_Desc"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "flex items-center gap-3");
            // Only SuperAdmin users get the picker; for everyone else SelectedTenant stays null
            // and every load is unfiltered.
            if (isSuperAdmin)
            {
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "min-w-[250px]");
                builder.OpenComponent<MudAutocomplete<Tenant>>(24);
                builder.AddComponentParameter(25, "Label", Loc["AppRepPerf_SelTenant"].Value);
                // Filters the Tenants list already in memory, so typing sends no request.
                builder.AddComponentParameter(26, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<Tenant>>>(SearchTenants));
                // Returns null for a cleared value instead of throwing.
                builder.AddComponentParameter(27, "ToStringFunc", new Func<Tenant, string>(t => t?.Name));
                builder.AddComponentParameter(28, "Variant", Variant.Outlined);
                builder.AddComponentParameter(29, "Margin", Margin.Dense);
                builder.AddComponentParameter(30, "Clearable", true);
                builder.AddComponentParameter(31, "Dense", true);
                builder.AddComponentParameter(32, "Placeholder", Loc["AppRepPerf_PlaceholderAll"].Value);
                // Value and ValueChanged are bound by hand to the SelectedTenant property, so
                // choosing or clearing a tenant runs its setter, which reloads the data.
                builder.AddComponentParameter(33, "Value", SelectedTenant);
                builder.AddComponentParameter(34, "ValueChanged", EventCallback.Factory.Create<Tenant>(this, value => SelectedTenant = value));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "class", "px-5 py-2.5 bg-surface-container-low text-on-surface rounded-xl text-xs font-bold flex items-center border border-outline-variant/10 hover:bg-surface-container-high transition-all duration-300 hover:scale-[1.02] active:scale-95 shadow-sm");
            // Reloads with the current tenant filter; pressing it during a load starts a newer run
            // and the older response is ignored.
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadData));
            builder.AddMarkupContent(38, "<span class=\"material-symbols-outlined mr-2 text-[16px]\">refresh</span>\n                Yenile\n            ");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The spinner replaces the cards, chart and grid for as long as _loading is true,
            // including on every refresh.
            if (_loading)
            {
                builder.AddMarkupContent(39, "<div class=\"flex justify-center py-20\"><div class=\"w-10 h-10 border-4 border-primary border-t-transparent rounded-full animate-spin\"></div></div>");
            }
            else
            {
                // Summary cards
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "grid grid-cols-1 md:grid-cols-3 gap-6");

                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", CardClass);
                builder.AddMarkupContent(44, "<div class=\"w-12 h-12 rounded-2xl bg-primary/10 text-primary flex items-center justify-center border border-primary/10 shadow-inner\"><span class=\"material-symbols-outlined\">analytics</span></div>");
                builder.OpenElement(45, "div");
                builder.OpenElement(46, "span");
                builder.AddAttribute(47, "class", CardLabelClass);
                builder.AddContent(48, Loc["AppRepSla_TotStep"].Value);
                builder.CloseElement();
                builder.OpenElement(50, "span");
                builder.AddAttribute(51, "class", "text-2xl font-extrabold text-on-surface");
                // One row per step summary, so this is the number of steps reported.
                builder.AddContent(52, Items.Count);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", CardClass);
                builder.AddMarkupContent(56, "<div class=\"w-12 h-12 rounded-2xl bg-info/10 text-info flex items-center justify-center border border-info/15 shadow-inner\"><span class=\"material-symbols-outlined\">av_timer</span></div>");
                builder.OpenElement(57, "div");
                builder.OpenElement(58, "span");
                builder.AddAttribute(59, "class", CardLabelClass);
                builder.AddContent(60, Loc["AppRepSla_AvgTime"].Value);
                builder.CloseElement();
                builder.OpenElement(62, "span");
                builder.AddAttribute(63, "class", "text-2xl font-extrabold text-on-surface");
                // A plain mean of the per-step averages, not weighted by SampleCount: steps
                // averaging 2 h over 100 samples and 10 h over 1 sample show "6.0 saat". The Any
                // guard is needed because Average throws on an empty sequence.
                builder.AddContent(64, Items.Any() ? FormatDuration(Items.Average(x => x.AverageDurationHours)) : "—");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // FirstOrDefault yields null when Items is empty, which is why the title and text
                // below use null-conditional access and a dash fallback.
                var slowest = Items.OrderByDescending(x => x.AverageDurationHours).FirstOrDefault();
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", CardClass);
                builder.AddMarkupContent(68, "<div class=\"w-12 h-12 rounded-2xl bg-error/10 text-error flex items-center justify-center border border-error/15 shadow-inner\"><span class=\"material-symbols-outlined\">warning</span></div>");
                builder.OpenElement(69, "div");
                builder.OpenElement(70, "span");
                builder.AddAttribute(71, "class", CardLabelClass);
                builder.AddContent(72, Loc["AppRepSla_SlowestStep"].Value);
                builder.CloseElement();
                builder.OpenElement(74, "span");
                builder.AddAttribute(75, "class", "text-lg font-bold text-error truncate block max-w-[200px]");
                // The full name goes in the tooltip because the CSS truncates the visible text at
                // 200px.
                builder.AddAttribute(76, "title", slowest?.StepName);
                builder.AddContent(77, slowest?.StepName ?? "—");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();

                // Bottleneck chart
                builder.OpenElement(78, "div");
                builder.AddAttribute(79, "class", "bg-surface-container-low dark:bg-[#1e1e1e] p-6 rounded-3xl border border-outline-variant/10 shadow-[0_12px_40px_rgba(0,0,0,0.03)] dark:shadow-[0_12px_40px_rgba(0,0,0,0.25)] mt-6");
                builder.AddMarkupContent(80, "<h4 class=\"text-base font-bold text-on-surface flex items-center gap-2 mb-6\"><span class=\"material-symbols-outlined text-primary text-[20px]\">bar_chart</span>\n                En Yavaş 10 Adım (Darboğaz Analizi)\n            </h4>");
                // _chartSeries is empty when no rows have been loaded, and then a no-data message
                // stands in for the chart.
                if (_chartSeries.Any())
                {
                    builder.OpenComponent<MudChart<double>>(81);
                    builder.AddComponentParameter(82, "ChartType", ChartType.Bar);
                    // LoadData builds labels and both series from the same ordered list, so label
                    // i matches point i in each series.
                    builder.AddComponentParameter(83, "ChartSeries", _chartSeries);
                    builder.AddComponentParameter(84, "ChartLabels", _chartLabels);
                    builder.AddComponentParameter(85, "Width", "100%");
                    builder.AddComponentParameter(86, "Height", "340px");
                    builder.AddComponentParameter(87, "Class", "bg-transparent text-on-surface");
                    builder.CloseComponent();
                }
                else
                {
                    builder.AddMarkupContent(88, "<div class=\"flex justify-center items-center py-20 opacity-50\"><span class=\"text-xs font-bold uppercase tracking-widest text-on-surface-variant\">Henüz yeterli veri yok</span></div>");
                }
                builder.CloseElement();

                // Detail table
                builder.OpenElement(89, "div");
                builder.AddAttribute(90, "class", "bg-surface-container-low dark:bg-[#1e1e1e] rounded-3xl border border-outline-variant/10 shadow-[0_12px_40px_rgba(0,0,0,0.03)] dark:shadow-[0_12px_40px_rgba(0,0,0,0.25)] overflow-hidden mt-6");
                builder.AddMarkupContent(91, "<div class=\"px-6 py-4.5 border-b border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a] flex items-center gap-2\"><span class=\"material-symbols-outlined text-primary\">table_chart</span>\n                <h3 class=\"font-headline text-sm font-bold text-on-surface uppercase tracking-wider\">Adım Bazlı Süre Detayı</h3></div>");
                builder.OpenElement(92, "div");
                builder.AddAttribute(93, "class", "overflow-x-auto");
                builder.OpenComponent<MudDataGrid<SlaReportDto>>(94);
                // The grid gets the whole list, so its paging, sorting and filtering run in memory
                // on these rows.
                builder.AddComponentParameter(95, "Items", Items);
                builder.AddComponentParameter(96, "Hover", true);
                builder.AddComponentParameter(97, "Dense", true);
                builder.AddComponentParameter(98, "Filterable", true);
                builder.AddComponentParameter(99, "SortMode", SortMode.Single);
                builder.AddComponentParameter(100, "Class", "bg-transparent text-on-surface");
                builder.AddComponentParameter(101, "Columns", (RenderFragment)(columns =>
                {
                    columns.OpenComponent<PropertyColumn<SlaReportDto, string>>(102);
                    // Passing an expression, not a delegate, lets the grid read the property for
                    // both sorting and filtering.
                    columns.AddComponentParameter(103, "Property", (Expression<Func<SlaReportDto, string>>)(x => x.StepName));
                    columns.AddComponentParameter(104, "CellClass", "px-6 py-4 font-bold text-on-surface text-xs");
                    columns.AddComponentParameter(105, "HeaderClass", HeaderCellClass);
                    columns.AddComponentParameter(106, "HeaderTemplate", ColumnHeader("Adım Adı"));
                    columns.CloseComponent();

                    columns.OpenComponent<PropertyColumn<SlaReportDto, string>>(109);
                    columns.AddComponentParameter(110, "Property", (Expression<Func<SlaReportDto, string>>)(x => x.WorkflowName));
                    columns.AddComponentParameter(111, "CellClass", "px-6 py-4 text-on-surface-variant text-xs");
                    columns.AddComponentParameter(112, "HeaderClass", HeaderCellClass);
                    columns.AddComponentParameter(113, "HeaderTemplate", ColumnHeader("Akış"));
                    columns.CloseComponent();

                    columns.OpenComponent<TemplateColumn<SlaReportDto>>(116);
                    // A template column has no bound property, so SortBy supplies the raw hours;
                    // sorting stays numeric instead of ordering by formatted text such as "2.5
                    // saat".
                    columns.AddComponentParameter(117, "SortBy", new Func<SlaReportDto, object>(x => x.AverageDurationHours));
                    columns.AddComponentParameter(118, "CellClass", "px-6 py-4");
                    columns.AddComponentParameter(119, "HeaderClass", HeaderCellClass);
                    columns.AddComponentParameter(120, "HeaderTemplate", ColumnHeader("Ort. Süre"));
                    columns.AddComponentParameter(122, "CellTemplate", (RenderFragment<CellContext<SlaReportDto>>)(context => cell =>
                    {
                        cell.OpenElement(123, "div");
                        cell.AddAttribute(124, "class", "flex items-center gap-3 min-w-[140px]");
                        cell.OpenComponent<MudProgressLinear>(125);
                        // Bar length is relative to the slowest average: with _maxAvgDuration of
                        // 20 h, a step averaging 5 h gets 25.
                        cell.AddComponentParameter(126, "Value", GetProgressValue(context.Item.AverageDurationHours));
                        // Uses the same hour bands as the badge class in the next column, so
                        // colours agree for equal hours.
                        cell.AddComponentParameter(127, "Color", GetDurationColor(context.Item.AverageDurationHours));
                        cell.AddComponentParameter(128, "Rounded", true);
                        cell.AddComponentParameter(129, "Size", Size.Small);
                        cell.AddComponentParameter(130, "Class", "flex-grow");
                        cell.CloseComponent();
                        cell.OpenElement(132, "span");
                        cell.AddAttribute(133, "class", "text-xs font-semibold text-on-surface");
                        cell.AddContent(134, FormatDuration(context.Item.AverageDurationHours));
                        cell.CloseElement();
                        cell.CloseElement();
                    }));
                    columns.CloseComponent();

                    columns.OpenComponent<TemplateColumn<SlaReportDto>>(136);
                    columns.AddComponentParameter(137, "SortBy", new Func<SlaReportDto, object>(x => x.MaxDurationHours));
                    columns.AddComponentParameter(138, "CellClass", "px-6 py-4");
                    columns.AddComponentParameter(139, "HeaderClass", HeaderCellClass);
                    columns.AddComponentParameter(140, "HeaderTemplate", ColumnHeader("Maks. Süre"));
                    columns.AddComponentParameter(142, "CellTemplate", (RenderFragment<CellContext<SlaReportDto>>)(context => cell =>
                    {
                        cell.OpenElement(143, "span");
                        // The base class string ends with a space so the band classes append
                        // cleanly.
                        cell.AddAttribute(144, "class", "inline-flex items-center px-2 py-0.5 rounded text-[9px] font-bold uppercase tracking-wider " + GetDurationBadgeClass(context.Item.MaxDurationHours));
                        cell.AddContent(145, FormatDuration(context.Item.MaxDurationHours));
                        cell.CloseElement();
                    }));
                    columns.CloseComponent();

                    columns.OpenComponent<TemplateColumn<SlaReportDto>>(147);
                    columns.AddComponentParameter(148, "SortBy", new Func<SlaReportDto, object>(x => x.MinDurationHours));
                    columns.AddComponentParameter(149, "CellClass", "px-6 py-4 text-xs text-on-surface-variant");
                    columns.AddComponentParameter(150, "HeaderClass", HeaderCellClass);
                    columns.AddComponentParameter(151, "HeaderTemplate", ColumnHeader("Min. Süre"));
                    columns.AddComponentParameter(153, "CellTemplate", (RenderFragment<CellContext<SlaReportDto>>)(context => cell =>
                    {
                        cell.OpenElement(154, "span");
                        cell.AddContent(155, FormatDuration(context.Item.MinDurationHours));
                        cell.CloseElement();
                    }));
                    columns.CloseComponent();

                    columns.OpenComponent<PropertyColumn<SlaReportDto, int>>(157);
                    columns.AddComponentParameter(158, "Property", (Expression<Func<SlaReportDto, int>>)(x => x.SampleCount));
                    columns.AddComponentParameter(159, "CellClass", "px-6 py-4 text-on-surface-variant text-xs");
                    columns.AddComponentParameter(160, "HeaderClass", HeaderCellClass);
                    columns.AddComponentParameter(161, "HeaderTemplate", ColumnHeader("Örnek Sayısı"));
                    columns.CloseComponent();
                }));
                builder.AddComponentParameter(163, "PagerContent", (RenderFragment)(pager =>
                {
                    pager.OpenElement(164, "div");
                    pager.AddAttribute(165, "class", "px-6 py-4 border-t border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a]");
                    pager.OpenComponent<MudDataGridPager<SlaReportDto>>(166);
                    // The pager fills these placeholders, giving text like "11-20 / 57".
                    pager.AddComponentParameter(167, "InfoFormat", "{first_item}-{last_item} / {all_items}");
                    pager.AddComponentParameter(168, "RowsPerPageString", Loc["AppRepPerf_PageSize"].Value);
                    pager.CloseComponent();
                    pager.CloseElement();
                }));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // --- Initialization ---
        protected override async Task OnInitializedAsync()
        {
            var authState = await AuthStateProvider.GetAuthenticationStateAsync();
            // The role is checked once per component instance; a later role change shows only
            // after the page is created again.
            isSuperAdmin = authState.User.IsInRole("SuperAdmin");

            if (isSuperAdmin)
            {
                try
                {
                    // If this request throws, the empty catch leaves Tenants as it was and
                    // initialization still goes on to load the report.
                    var client = ClientFactory.CreateClient("identity");
                    var result = await client.GetFromJsonAsync<List<Tenant>>("/api/identity/tenants");
                    // A null body becomes an empty list so later searches can enumerate it.
                    Tenants = result ?? new List<Tenant>();
                }
                catch { /* ignore */ }
            }

            // The first load is unfiltered because no tenant has been selected yet.
            await LoadData();
        }

        /// <summary>
        /// Empty input returns every tenant; otherwise Name is matched as a case-insensitive
        /// substring, so "ern" matches both "Western" and "Eastern".
        /// </summary>
        private async Task<IEnumerable<Tenant>> SearchTenants(string value, CancellationToken token)
        {
            if (string.IsNullOrEmpty(value))
                return Tenants;
            return Tenants.Where(t => t.Name.Contains(value, StringComparison.OrdinalIgnoreCase));
        }

        private Tenant SelectedTenant
        {
            get => _selectedTenant;
            set
            {
                // Compares by Id, not reference, so selecting the same tenant again, even as
                // another object with that Id, does not reload; clearing when nothing is selected
                // compares null with null and does nothing.
                if (_selectedTenant?.Id != value?.Id)
                {
                    _selectedTenant = value;
                    // LoadData is started without awaiting, so the setter returns at once; the
                    // load updates the UI itself through StateHasChanged and the run counter.
                    LoadData();
                }
            }
        }

        // --- Business Logic ---
        private async Task LoadData()
        {
            // Each call takes the next run number and keeps it locally for the checks after the
            // await.
            var run = ++_loadRun;
            _loading = true;
            // Renders the spinner before the request starts, including when the call comes from
            // the setter rather than a UI event.
            StateHasChanged();

            try
            {
                var client = ClientFactory.CreateClient("reporting");
                // The tenantId parameter is added only when a tenant is chosen; otherwise the path
                // has no query string.
                var query = SelectedTenant != null ? $"?tenantId={SelectedTenant.Id}" : "";
                var result = await client.GetFromJsonAsync<List<SlaReportDto>>(
                    $"/api/reports/sla{query}");
                // A newer run started during the await; returning here skips every state update,
                // and the finally block then leaves _loading to that newer run.
                if (run != _loadRun) return;
                Items = result ?? new List<SlaReportDto>();

                if (Items.Any())
                {
                    // Recomputed only when rows exist; a zero or negative maximum falls back to 1
                    // so percentages stay finite.
                    _maxAvgDuration = Items.Max(x => x.AverageDurationHours);
                    if (_maxAvgDuration <= 0) _maxAvgDuration = 1;
                }

                // Bottleneck chart: Top 10 slowest steps
                var topBottlenecks = Items.OrderByDescending(x => x.AverageDurationHours).Take(10).ToList();
                if (topBottlenecks.Any())
                {
                    // Names over 15 characters become their first 15 characters plus "…", so a
                    // 20-character name shows as 16 characters; the grid keeps the full name.
                    _chartLabels = topBottlenecks.Select(x => x.StepName.Length > 15 ? x.StepName.Substring(0, 15) + "…" : x.StepName).ToArray();
                    _chartSeries = new List<ChartSeries<double>>
                    {
                        new()
                        {
                            // Both series share the labels; values are rounded to two decimals, so
                            // 3.14159 h plots as 3.14.
                            Name = "Ort. Süre (saat)",
                            Data = topBottlenecks.Select(x => Math.Round(x.AverageDurationHours, 2)).ToArray()
                        },
                        new()
                        {
                            Name = "Maks. Süre (saat)",
                            Data = topBottlenecks.Select(x => Math.Round(x.MaxDurationHours, 2)).ToArray()
                        }
                    };
                }
                else
                {
                    // Cleared so an empty result does not leave the previous tenant's chart on
                    // screen.
                    _chartLabels = Array.Empty<string>();
                    _chartSeries = new List<ChartSeries<double>>();
                }
            }
            catch (Exception ex)
            {
                // When the request fails, Items and the chart keep whatever the previous load
                // produced, and only the error message is shown.
                Snackbar.Add("SLA verileri yüklenirken hata: " + ex.Message, Severity.Error);
            }
            finally
            {
                // Only the latest run clears the spinner; a stale run that returned early reaches
                // here too and changes nothing.
                if (run == _loadRun)
                {
                    _loading = false;
                    StateHasChanged();
                }
            }
        }

        private double GetProgressValue(double hours)
        {
            // Percentage of the largest average, capped at 100: 30 h against a maximum of 20 h
            // gives 150, shown as 100.
            return Math.Min(100, (hours / _maxAvgDuration) * 100);
        }

        private Color GetDurationColor(double hours)
        {
            // Patterns are tried in order: up to 1 h is Success, above 1 up to 8 is Info, above 8
            // up to 24 is Warning, and anything larger is Error; 8.0 gives Info and 8.01 gives
            // Warning.
            return hours switch
            {
                <= 1 => Color.Success,
                <= 8 => Color.Info,
                <= 24 => Color.Warning,
                _ => Color.Error
            };
        }

        private string GetDurationBadgeClass(double hours)
        {
            // Uses the same thresholds as GetDurationColor, so a badge and a bar for equal hours
            // share a colour family.
            return hours switch
            {
                <= 1 => "bg-success/10 text-success border border-success/20",
                <= 8 => "bg-info/10 text-info border border-info/20",
                <= 24 => "bg-warning/10 text-warning border border-warning/20",
                _ => "bg-error/10 text-error border border-error/20"
            };
        }

        /// <summary>
        /// Zero or negative becomes a dash; under an hour shows whole minutes (0.25 gives "15 dk");
        /// under 24 hours shows one decimal in hours (2.5 gives "2.5 saat"); otherwise days (36
        /// gives "1.5 gün"), with the decimal separator taken from the current culture.
        /// </summary>
        private string FormatDuration(double hours)
        {
            if (hours <= 0) return "—";
            if (hours < 1) return $"{hours * 60:F0} dk";
            if (hours < 24) return $"{hours:F1} saat";
            return $"{hours / 24:F1} gün";
        }
    }
}
