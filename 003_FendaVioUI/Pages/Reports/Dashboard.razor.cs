/*
 * Shows a reporting dashboard of workflow counts, daily trends and per-workflow performance,
 * fetched through the "reporting" HTTP client. On initialization it checks for the SuperAdmin role
 * and, for such users, loads a tenant list from the "identity" client to feed a tenant picker.
 * Both the first load and each change of tenant go through LoadAllData, which sends three requests
 * in parallel and rebuilds the chart fields from their answers. A run counter shared between loads
 * lets only the most recent load write its results and end the loading state.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Localization;
using FendaVio.Shared.Resources;
using MudBlazor;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;
using System.Net.Http.Json;

namespace FendaVio.UI.Pages.Reports;

[Authorize]
[Route("/reports/dashboard")]
public partial class Dashboard
{
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    [Inject] private IHttpClientFactory ClientFactory { get; set; } = default!;

    private DashboardSummaryDto? Summary;
    private List<WorkflowPerformanceDto> Performance = new();
    private List<ChartSeries<double>> Series = new();
    private string[] XAxisLabels = Array.Empty<string>();
    private bool _loading = true;
    private int _loadRun; // the latest load; an older one's answer is stale
    private bool isSuperAdmin = false;
    private List<Tenant> Tenants = new();
    private Tenant? _selectedTenant;
    /// <summary>
    /// Assigning a tenant whose Id differs from the current one, including a change to or from
    /// null, starts a reload; the returned task is not awaited, so overlapping loads are kept apart
    /// by _loadRun.
    /// </summary>
    private Tenant? SelectedTenant
    {
        get => _selectedTenant;
        set
        {
            if (_selectedTenant?.Id != value?.Id)
            {
                _selectedTenant = value;
                LoadAllData();
            }
        }
    }

    private List<ChartSeries<double>> _donutSeries = new();

    private ChartOptions _chartOptions = new();
    /// <summary>
    /// The three palette entries are applied in order to the three donut series built from the
    /// summary.
    /// </summary>
    private DonutChartOptions _donutOptions = new()
    {
        ChartPalette = new[] { "#2196F3", "#4CAF50", "#F44336" }, AggregationOption = MudBlazor.Charts.AggregationOption.GroupByDataSet
    };

    protected override async Task OnInitializedAsync()
    {
        // Rol kontrolü
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        // The tenant list and filter are only fetched for this role; other users always load with
        // no tenant query.
        isSuperAdmin = authState.User.IsInRole("SuperAdmin");

        if (isSuperAdmin)
        {
            try
            {
                var idClient = ClientFactory.CreateClient("identity");
                var tenants = await idClient.GetFromJsonAsync<List<Tenant>>("/api/identity/tenants");
                // A null response becomes an empty list, so SearchTenants always has a list to
                // filter.
                Tenants = tenants ?? new List<Tenant>();
            } catch { /* ignore */ }
        }

        await LoadAllData();
    }

    private async Task<IEnumerable<Tenant>> SearchTenants(string value, CancellationToken token)
    {
        // Empty search text returns every tenant; otherwise names are matched by case-insensitive
        // substring.
        if (string.IsNullOrEmpty(value)) return Tenants;
        return Tenants.Where(t => t.Name.Contains(value, StringComparison.OrdinalIgnoreCase));
    }

    private async Task LoadAllData()
    {
        // Each call takes a new run number; if loads 1 and 2 overlap and load 1 finishes last, it
        // sees 1 != 2 and drops its answers.
        var run = ++_loadRun;
        _loading = true;
        StateHasChanged();

        try
        {
            var client = ClientFactory.CreateClient("reporting");
            // A null tenant sends no filter parameter; otherwise the same query string goes to all
            // three endpoints.
            var tenantQuery = SelectedTenant != null ? $"?tenantId={SelectedTenant.Id}" : "";
            var summaryTask = client.GetFromJsonAsync<DashboardSummaryDto>($"/api/reports/dashboard{tenantQuery}");
            var trendsTask = client.GetFromJsonAsync<List<ActivityTrendDto>>($"/api/reports/trends{tenantQuery}");
            var perfTask = client.GetFromJsonAsync<List<WorkflowPerformanceDto>>($"/api/reports/performance{tenantQuery}");

            // If any request fails, WhenAll throws before the fields are reset, so the previous
            // data stays on screen and an error snackbar appears instead.
            await Task.WhenAll(summaryTask, trendsTask, perfTask);
            if (run != _loadRun) return;
            // The charts show this tenant's data only: what it lacks stays empty.
            _donutSeries = new();
            Series = new();
            XAxisLabels = Array.Empty<string>();
            Performance = new();

            // The tasks have already completed here, so these awaits only read their results.
            Summary = await summaryTask;
            if (Summary != null)
            {
                _donutSeries = new List<ChartSeries<double>>
                {
                    new() { Name = "Aktif", Data = new double[] { Summary.ActiveWorkflows } },
                    new() { Name = "Tamamlanan", Data = new double[] { Summary.CompletedWorkflows } },
                    new() { Name = "Hatalı", Data = new double[] { Summary.FailedWorkflows } }
                };
            }

            var trends = await trendsTask;
            if (trends != null && trends.Any())
            {
                // One label per trend entry, aligned index by index with the three series arrays
                // below.
                XAxisLabels = trends.Select(x => x.Date.ToString("dd/MM")).ToArray();
                Series = new List<ChartSeries<double>>
                {
                    new() { Name = "Başlatılan", Data = trends.Select(x => (double)x.StartedCount).ToArray() },
                    new() { Name = "Tamamlanan", Data = trends.Select(x => (double)x.CompletedCount).ToArray() },
                    new() { Name = "Hatalı", Data = trends.Select(x => (double)x.FailedCount).ToArray() }
                };
            }

            var perf = await perfTask;
            if (perf != null)
            {
                Performance = perf;
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add("Dashboard yüklenirken hata: " + ex.Message, Severity.Error);
        }
        finally
        {
            // A stale run leaves the loading flag alone, since the newer run clears it when it
            // finishes.
            if (run == _loadRun)
            {
                _loading = false;
                StateHasChanged();
            }
        }
    }

    private Color GetSuccessColor(double rate)
    {
        // For example, 80 gives Success, 79.9 gives Warning and 49.9 gives Error.
        if (rate >= 80) return Color.Success;
        if (rate >= 50) return Color.Warning;
        return Color.Error;
    }

    private string FormatDuration(double hours)
    {
        // For example, 0.5 shows as 30 minutes, 2.5 stays in hours and 36 becomes 1.5 days; number
        // formatting follows the current culture.
        if (hours < 1) return $"{hours * 60:F0} dk";
        if (hours < 24) return $"{hours:F1} saat";
        return $"{hours / 24:F1} gün";
    }
}
