/*
 * Renders an authorized per-user performance report page by building its render tree by hand
 * instead of from Razor markup. On initialization it checks the signed-in user's role: super
 * admins also get a tenant picker whose list is fetched once from the identity API. LoadData then
 * pulls the report rows from the reporting API, optionally filtered by tenant, and derives the bar
 * and donut chart series from them. BuildRenderTree shows a spinner while `_loading` is set;
 * otherwise it composes summary cards, two charts and a sortable, filterable data grid from the
 * shared `Items` list. Changing the tenant selection or pressing the refresh button reruns
 * LoadData.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;
using FendaVio.Shared.Resources;
using System.Linq.Expressions;
using System.Net.Http.Json;

namespace FendaVio.UI.Pages.Reports;

[Authorize]
[Route("/reports/users")]
public class UserPerformance : ComponentBase
{
    /// <summary>
    /// Shared by the stat cards and chart cards so that both card types get the same surface,
    /// radius and shadow.
    /// </summary>
    private const string CardClass = "bg-surface-container-low dark:bg-[#1e1e1e] p-6 rounded-3xl border border-outline-variant/10 shadow-[0_12px_40px_rgba(0,0,0,0.03)] dark:shadow-[0_12px_40px_rgba(0,0,0,0.25)]";
    private const string HeaderCellClass = "px-6 py-4 bg-surface-container dark:bg-[#1a1a1a] border-b border-outline-variant/10";
    private const string StatValueClass = "text-2xl font-extrabold text-on-surface";
    /// <summary>
    /// Shown by BuildChartCard in place of a chart whenever its series list is empty.
    /// </summary>
    private const string EmptyChartMarkup = "<div class=\"flex justify-center items-center py-20 opacity-50\"><span class=\"text-xs font-bold uppercase tracking-widest text-on-surface-variant\">Henüz veri yok</span></div>";

    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IHttpClientFactory ClientFactory { get; set; } = null!;

    /// <summary>
    /// Holds the last successfully loaded rows. The summary, the grid and the chart fields are all
    /// derived from it, so it is only replaced inside LoadData.
    /// </summary>
    private List<UserPerformanceDto> Items = new();
    /// <summary>
    /// Starts as true so that the first render, before OnInitializedAsync finishes, shows the
    /// spinner rather than an empty report.
    /// </summary>
    private bool _loading = true;
    private bool isSuperAdmin;
    private List<Tenant> Tenants = new();
    private Tenant? _selectedTenant;

    // Charts
    private List<ChartSeries<double>> _chartSeries = new();
    private string[] _chartLabels = Array.Empty<string>();
    private List<ChartSeries<double>> _pieSeries = new();
    /// <summary>
    /// The palette order follows the series order built in LoadData, so the first colour goes to
    /// approved and the second to rejected.
    /// </summary>
    private DonutChartOptions _pieOptions = new DonutChartOptions { ChartPalette = new[] { "#4CAF50", "#F44336" }, AggregationOption = MudBlazor.Charts.AggregationOption.GroupByDataSet };

    /// <summary>
    /// Bound to the autocomplete. The setter compares tenant Ids, so picking the same tenant again,
    /// or clearing an already empty value, does not reload. Clearing a chosen tenant sets null,
    /// which reloads the report for all tenants.
    /// </summary>
    private Tenant? SelectedTenant
    {
        get => _selectedTenant;
        // LoadData is started here without awaiting, because a property setter cannot await. The
        // method raises its own StateHasChanged calls for the spinner and the result.
        set { if (_selectedTenant?.Id != value?.Id) { _selectedTenant = value; LoadData(); } }
    }

    /// <summary>
    /// Sequence numbers are fixed literals so that Blazor's diff can match frames between renders.
    /// Each helper opens its own region, which lets it restart numbering at 0 without clashing with
    /// its siblings.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, Loc["AppRepPerf_Title"].Value)));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "space-y-8 pb-20");
        BuildHeader(builder);
        // The header stays visible while loading, so the tenant picker and refresh button are
        // never removed during a reload.
        if (_loading)
        {
            builder.AddMarkupContent(5, "<div class=\"flex justify-center py-20\"><div class=\"w-10 h-10 border-4 border-primary border-t-transparent rounded-full animate-spin\"></div></div>");
        }
        else
        {
            BuildSummary(builder);
            BuildDetails(builder);
        }
        builder.CloseElement();
    }

    private void BuildHeader(RenderTreeBuilder builder)
    {
        // Region 6 scopes the header's sequence numbers. Regions 7 and 8 do the same for the
        // summary and details.
        builder.OpenRegion(6);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col md:flex-row md:items-center justify-between gap-6 border-b border-outline-variant/10 pb-6");
        builder.AddMarkupContent(2, "<div class=\"flex items-center gap-4.5\"><div class=\"w-14 h-14 rounded-2xl bg-primary/10 text-primary flex items-center justify-center shadow-inner\"><span class=\"material-symbols-outlined text-[28px] font-bold\">people_alt</span></div>\n            "
            + "<div><h1 class=\"font-headline text-2xl font-black text-on-surface tracking-tight\">Kullanıcı Performans Analizi</h1>\n                "
            + "<p class=\"text-xs text-on-surface-variant mt-1 font-semibold tracking-wide uppercase opacity-75\">Kullanıcıların görev onaylama hızı ve iş yükü analizi.</p></div></div>");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "flex items-center gap-3");
        // The tenant picker is rendered only for the SuperAdmin role. For other users no tenantId
        // is ever sent, because SelectedTenant stays null.
        if (isSuperAdmin)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "min-w-[250px]");
            builder.OpenComponent<MudAutocomplete<Tenant>>(7);
            builder.AddComponentParameter(8, "Label", Loc["AppRepPerf_SelTenant"].Value);
            builder.AddComponentParameter(9, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<Tenant>>>(SearchTenants));
            builder.AddComponentParameter(10, "ToStringFunc", new Func<Tenant?, string?>(t => t?.Name));
            builder.AddComponentParameter(11, "Variant", Variant.Outlined);
            builder.AddComponentParameter(12, "Margin", Margin.Dense);
            builder.AddComponentParameter(13, "Clearable", true);
            builder.AddComponentParameter(14, "Dense", true);
            builder.AddComponentParameter(15, "Placeholder", Loc["AppRepPerf_PlaceholderAll"].Value);
            builder.AddComponentParameter(16, "Value", SelectedTenant);
            // The new value is routed through the SelectedTenant setter, so a selection both
            // updates the field and triggers the reload.
            builder.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<Tenant?>(this, value => SelectedTenant = value));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "class", "px-5 py-2.5 bg-surface-container-low text-on-surface rounded-xl text-xs font-bold flex items-center border border-outline-variant/10 hover:bg-surface-container-high transition-all duration-300 hover:scale-[1.02] active:scale-95 shadow-sm");
        // Created with this component as receiver, so the component re-renders after LoadData
        // completes, in addition to LoadData's own StateHasChanged calls.
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadData));
        builder.AddMarkupContent(21, "<span class=\"material-symbols-outlined mr-2 text-[16px]\">refresh</span>\n                Yenile\n            ");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void BuildSummary(RenderTreeBuilder builder)
    {
        // Users whose average response time is 0 or less are excluded from the average. For
        // example, averages of 2, 0 and 4 hours give (2+4)/2 = 3, not 2.
        var responded = Items.Where(x => x.AverageResponseTimeHours > 0).ToList();
        // OrderByDescending is stable, so when completed counts tie, the user listed first in
        // Items is chosen.
        var mostActive = Items.OrderByDescending(x => x.TotalTasksCompleted).FirstOrDefault();

        builder.OpenRegion(7);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "grid grid-cols-1 md:grid-cols-2 lg:grid-cols-4 gap-6");
        // Each card is built the same way; only its colour tone, border opacity, icon, label and
        // value text differ.
        BuildStatCard(builder, "primary", "10", "people", Loc["AppRepPerf_TotUser"], Items.Count.ToString(), StatValueClass);
        BuildStatCard(builder, "success", "15", "task_alt", "Toplam Tamamlanan", Items.Sum(x => x.TotalTasksCompleted).ToString(), StatValueClass);
        BuildStatCard(builder, "info", "15", "timer", Loc["AppRepPerf_ColAvg"],
            responded.Any() ? FormatDuration(responded.Average(x => x.AverageResponseTimeHours)) : "—", StatValueClass);
        // The name is also passed as the tooltip title, because the value class truncates long
        // names at 150px.
        BuildStatCard(builder, "warning", "15", "emoji_events", "En Aktif", mostActive?.FullName ?? "—",
            "text-base font-bold text-warning truncate block max-w-[150px]", mostActive?.FullName);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// `tone` is interpolated into utility class names such as bg-{tone}/10, so it must be a colour
    /// name defined in the theme. When `title` is null, Blazor omits the title attribute entirely.
    /// </summary>
    private static void BuildStatCard(RenderTreeBuilder builder, string tone, string borderOpacity, string icon, string label, string value, string valueClass, string? title = null)
    {
        // All four calls reuse region sequence 2. They are sibling frames emitted in a fixed
        // order, so the diff still lines them up.
        builder.OpenRegion(2);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", CardClass + " flex items-center gap-4 transition-all duration-300 hover:scale-[1.02]");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", $"w-12 h-12 rounded-2xl bg-{tone}/10 text-{tone} flex items-center justify-center border border-{tone}/{borderOpacity} shadow-inner");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "material-symbols-outlined");
        builder.AddContent(6, icon);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(7, "div");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "text-xs font-bold text-on-surface-variant uppercase tracking-widest block mb-0.5");
        builder.AddContent(10, label);
        builder.CloseElement();
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", valueClass);
        builder.AddAttribute(13, "title", title);
        builder.AddContent(14, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void BuildDetails(RenderTreeBuilder builder)
    {
        builder.OpenRegion(8);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "grid grid-cols-1 lg:grid-cols-2 gap-6 items-start mt-6");
        // The bar chart passes labels but no options. The donut passes options but no labels,
        // since its two slices are named by their series.
        BuildChartCard(builder, "bar_chart", "En Aktif 10 Kullanıcı", ChartType.Bar, _chartSeries, _chartLabels, null);
        BuildChartCard(builder, "pie_chart", "Onay / Red Dağılımı", ChartType.Donut, _pieSeries, null, _pieOptions);
        BuildGrid(builder);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void BuildChartCard(RenderTreeBuilder builder, string icon, string title, ChartType chartType, List<ChartSeries<double>> series, string[]? labels, MudBlazor.Charts.IChartOptions? options)
    {
        builder.OpenRegion(2);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", CardClass);
        builder.AddMarkupContent(2, $"<h4 class=\"text-base font-bold text-on-surface flex items-center gap-2 mb-6\"><span class=\"material-symbols-outlined text-primary text-[20px]\">{icon}</span>\n                    {title}\n                </h4>");
        // An empty series list means LoadData found no data, or never succeeded. In that case the
        // placeholder markup is shown instead of an empty MudChart.
        if (series.Any())
        {
            builder.OpenComponent<MudChart<double>>(3);
            builder.AddComponentParameter(4, "ChartType", chartType);
            builder.AddComponentParameter(5, "ChartSeries", series);
            // Null labels and options are skipped rather than passed as null, so the chart's own
            // defaults still apply.
            if (labels != null) builder.AddComponentParameter(6, "ChartLabels", labels);
            builder.AddComponentParameter(7, "Width", "100%");
            builder.AddComponentParameter(8, "Height", "300px");
            if (options != null) builder.AddComponentParameter(9, "ChartOptions", options);
            builder.AddComponentParameter(10, "Class", "bg-transparent text-on-surface");
            builder.CloseComponent();
        }
        else
        {
            builder.AddMarkupContent(11, EmptyChartMarkup);
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void BuildGrid(RenderTreeBuilder builder)
    {
        builder.OpenRegion(3);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "lg:col-span-2 bg-surface-container-low dark:bg-[#1e1e1e] rounded-3xl border border-outline-variant/10 shadow-[0_12px_40px_rgba(0,0,0,0.03)] dark:shadow-[0_12px_40px_rgba(0,0,0,0.25)] overflow-hidden");
        builder.AddMarkupContent(2, "<div class=\"px-6 py-4.5 border-b border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a] flex items-center gap-2\"><span class=\"material-symbols-outlined text-primary\">table_chart</span>\n                    "
            + "<h3 class=\"font-headline text-sm font-bold text-on-surface uppercase tracking-wider\">Kullanıcı Detay Tablosu</h3></div>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "overflow-x-auto");
        builder.OpenComponent<MudDataGrid<UserPerformanceDto>>(5);
        // The grid receives the same list instance that the summary uses. Sorting, filtering and
        // paging happen inside the grid on that in-memory list.
        builder.AddComponentParameter(6, "Items", Items);
        builder.AddComponentParameter(7, "Hover", true);
        builder.AddComponentParameter(8, "Dense", true);
        builder.AddComponentParameter(9, "Filterable", true);
        builder.AddComponentParameter(10, "SortMode", SortMode.Single);
        builder.AddComponentParameter(11, "Class", "bg-transparent text-on-surface");
        // Columns and pager are passed as RenderFragment delegates. The grid invokes them with its
        // own builder, which is why those methods restart numbering at 0.
        builder.AddAttribute(12, "Columns", (RenderFragment)BuildColumns);
        builder.AddAttribute(13, "PagerContent", (RenderFragment)BuildPager);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void BuildColumns(RenderTreeBuilder builder)
    {
        // Count columns are plain property columns sorted by their value. The two duration columns
        // use template columns so they can show formatted text while still sorting by raw hours.
        AddPropertyColumn(builder, x => x.FullName, "px-6 py-4 font-bold text-on-surface text-xs", "Ad Soyad", "text-on-surface-variant/70");
        AddPropertyColumn(builder, x => x.UserName, "px-6 py-4 text-on-surface-variant text-xs", Loc["AppRepPerf_ColUser"], "text-on-surface-variant/70");
        AddPropertyColumn(builder, x => x.TotalTasksCompleted, "px-6 py-4 text-on-surface-variant text-xs", Loc["AppRepPerf_ColTotal"], "text-on-surface-variant/70");
        AddPropertyColumn(builder, x => x.TotalTasksApproved, "px-6 py-4 text-success font-bold text-xs", Loc["AppRepPerf_ColApprove"], "text-success/80");
        AddPropertyColumn(builder, x => x.TotalTasksRejected, "px-6 py-4 text-error font-bold text-xs", Loc["AppRepPerf_ColReject"], "text-error/80");
        // The average cell gets no badge: a null class makes Blazor drop the class attribute on
        // the span.
        AddTemplateColumn(builder, x => x.AverageResponseTimeHours, "px-6 py-4 text-xs text-on-surface-variant", Loc["AppRepPerf_ColAvg"], _ => null);
        // The maximum is flagged in error colours only when it exceeds 24 hours. A value of
        // exactly 24 keeps the neutral badge.
        AddTemplateColumn(builder, x => x.MaxResponseTimeHours, "px-6 py-4", Loc["AppRepPerf_ColMax"],
            x => "inline-flex items-center px-2 py-0.5 rounded text-[9px] font-bold uppercase tracking-wider "
                + (x.MaxResponseTimeHours > 24 ? "bg-error/10 text-error border border-error/20" : "bg-surface-container-highest text-on-surface-variant border border-outline-variant/10"));
    }

    /// <summary>
    /// Generic over the property type so that both string and numeric columns can share one helper.
    /// The expression lets the grid read, sort and filter by that property.
    /// </summary>
    private static void AddPropertyColumn<TProperty>(RenderTreeBuilder builder, Expression<Func<UserPerformanceDto, TProperty>> property, string cellClass, string title, string titleTone)
    {
        builder.OpenRegion(0);
        builder.OpenComponent<PropertyColumn<UserPerformanceDto, TProperty>>(0);
        builder.AddComponentParameter(1, "Property", property);
        builder.AddComponentParameter(2, "CellClass", cellClass);
        builder.AddComponentParameter(3, "HeaderClass", HeaderCellClass);
        builder.AddComponentParameter(4, "HeaderTemplate", HeaderTemplate(title, titleTone));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void AddTemplateColumn(RenderTreeBuilder builder, Func<UserPerformanceDto, double> hours, string cellClass, string title, Func<UserPerformanceDto, string?> badgeClass)
    {
        builder.OpenRegion(1);
        builder.OpenComponent<TemplateColumn<UserPerformanceDto>>(0);
        // Sorting uses the raw hours, boxed to object, rather than the formatted text. Sorting by
        // the text would put "1.5 gün" before "30 dk".
        builder.AddComponentParameter(1, "SortBy", new Func<UserPerformanceDto, object>(x => hours(x)));
        builder.AddComponentParameter(2, "CellClass", cellClass);
        builder.AddComponentParameter(3, "HeaderClass", HeaderCellClass);
        builder.AddComponentParameter(4, "HeaderTemplate", HeaderTemplate(title, "text-on-surface-variant/70"));
        // Runs per row. The same `hours` delegate feeds both the displayed text and the sort key,
        // so they always agree.
        builder.AddComponentParameter(5, "CellTemplate", new RenderFragment<CellContext<UserPerformanceDto>>(context => cell =>
        {
            cell.OpenElement(0, "span");
            cell.AddAttribute(1, "class", badgeClass(context.Item));
            cell.AddContent(2, FormatDuration(hours(context.Item)));
            cell.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The header context parameter is ignored. Each header is just a styled span with the given
    /// title and colour class.
    /// </summary>
    private static RenderFragment<HeaderContext<UserPerformanceDto>> HeaderTemplate(string title, string titleTone) =>
        _ => header =>
        {
            header.OpenElement(0, "span");
            header.AddAttribute(1, "class", "font-bold uppercase tracking-wider text-[11px] " + titleTone);
            header.AddContent(2, title);
            header.CloseElement();
        };

    private void BuildPager(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "px-6 py-4 border-t border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a]");
        builder.OpenComponent<MudDataGridPager<UserPerformanceDto>>(2);
        // The {first_item}, {last_item} and {all_items} placeholders are filled in by the pager
        // from the grid's current page.
        builder.AddComponentParameter(3, "InfoFormat", "{first_item}-{last_item} / {all_items}");
        builder.AddComponentParameter(4, "RowsPerPageString", Loc["AppRepPerf_PageSize"].Value);
        builder.CloseComponent();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Role membership is read once at initialization. A later role change is not reflected
        // until the component is recreated.
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        isSuperAdmin = authState.User.IsInRole("SuperAdmin");

        if (isSuperAdmin)
        {
            try
            {
                var http = ClientFactory.CreateClient("identity");
                // A failed or null tenant response leaves Tenants empty. The picker then offers
                // nothing, but the report itself still loads for all tenants.
                var tenants = await http.GetFromJsonAsync<List<Tenant>>("/api/identity/tenants");
                Tenants = tenants ?? new();
            }
            catch { }
        }

        // Runs for every user, after the tenant list, with SelectedTenant still null, so the first
        // load is unfiltered.
        await LoadData();
    }

    private async Task<IEnumerable<Tenant>> SearchTenants(string value, CancellationToken token)
    {
        // An empty search text returns the whole tenant list, so opening the picker lists every
        // tenant.
        if (string.IsNullOrEmpty(value)) return Tenants;
        // Matching is a case-insensitive substring test on Name anywhere in the string, not only
        // at its start.
        return Tenants.Where(t => t.Name.Contains(value, StringComparison.OrdinalIgnoreCase));
    }

    private async Task LoadData()
    {
        // Setting the flag and rendering before the request starts is what makes the spinner
        // appear during both refreshes and tenant changes.
        _loading = true;
        StateHasChanged();
        try
        {
            var http = ClientFactory.CreateClient("reporting");
            // Without a tenant the query string is empty and the API is called with no filter.
            var tenantParam = SelectedTenant != null ? $"?tenantId={SelectedTenant.Id}" : "";

            var data = await http.GetFromJsonAsync<List<UserPerformanceDto>>($"/api/reports/user-performance{tenantParam}");
            // If the request throws, this assignment and the chart rebuild below are skipped, so
            // the previous rows and charts stay on screen under the error snackbar.
            Items = data ?? new();

            // Top 10 aktif kullanıcı grafiği
            var top10 = Items.OrderByDescending(x => x.TotalTasksCompleted).Take(10).ToList();
            if (top10.Any())
            {
                // Each label is the first space-separated word of FullName, for example a two-word
                // name becomes its first word. When FullName is null or empty, UserName is used
                // instead.
                _chartLabels = top10.Select(x => string.IsNullOrEmpty(x.FullName) ? x.UserName : x.FullName.Split(' ')[0]).ToArray();
                _chartSeries = new List<ChartSeries<double>>
                {
                    new ChartSeries<double> { Name = Loc["AppRepPerf_ColTotal"], Data = top10.Select(x => (double)x.TotalTasksCompleted).ToArray() }
                };
            }
            else
            {
                _chartLabels = Array.Empty<string>();
                _chartSeries = new();
            }

            // Onay/Red dağılım grafiği
            var totalApproved = Items.Sum(x => x.TotalTasksApproved);
            var totalRejected = Items.Sum(x => x.TotalTasksRejected);
            // The donut is built only when at least one task was approved or rejected. Otherwise
            // BuildChartCard shows the empty placeholder instead of a chart with two zero slices.
            if (totalApproved > 0 || totalRejected > 0)
            {
                // Two single-value series, one per outcome. Aggregating by data set turns them
                // into two slices, for example 30 approved and 10 rejected give a 75/25 split.
                _pieSeries = new List<ChartSeries<double>>
                {
                    new ChartSeries<double> { Name = "Onaylanan", Data = new double[] { totalApproved } },
                    new ChartSeries<double> { Name = "Reddedilen", Data = new double[] { totalRejected } }
                };
            }
            else
            {
                _pieSeries = new();
            }
        }
        catch (Exception ex)
        {
            // The localized prefix is followed by the exception's own message, so network and JSON
            // errors are both shown to the user.
            Snackbar.Add($"{Loc["AppRepPerf_ErrLoad"]} {ex.Message}", Severity.Error);
        }
        finally
        {
            // Runs on both success and failure, so the spinner can never remain stuck after a
            // load.
            _loading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// The unit is chosen from the hours value and formatted with the current culture. For example,
    /// 0.5 gives "30 dk", 5.2 gives "5.2 saat" and 36 gives 36/24 = "1.5 gün". Zero or negative
    /// values give a dash, the same marker the summary uses when there is no data.
    /// </summary>
    private string FormatDuration(double hours)
    {
        if (hours <= 0) return "—";
        if (hours < 1) return $"{hours * 60:F0} dk";
        if (hours < 24) return $"{hours:F1} saat";
        return $"{hours / 24:F1} gün";
    }
}
