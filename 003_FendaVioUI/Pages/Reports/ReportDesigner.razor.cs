/*
 * Blazor page that creates a new custom report definition or edits an existing one. On start it
 * reads the user and tenant ids from claims and loads the workflow definitions. When an Id is
 * routed in, it also loads the saved report into the create request. The list of pickable fields
 * is rebuilt from the data source type and, for workflow sources, from the chosen workflow's
 * definition JSON. After every rebuild or toggle, selectedFields is trimmed to that list and
 * copied into report.SelectedFieldsJson. Saving either updates or creates the report, and preview
 * validates the form, saves without leaving the page, then opens the viewer.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Localization;
using MudBlazor;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;
using FendaVio.Shared.Resources;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;

namespace FendaVio.UI.Pages.Reports;

[Authorize]
[Route("/reports/designer")]
[Route("/reports/designer/{Id:guid}")]
public partial class ReportDesigner : ComponentBase
{
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IHttpClientFactory ClientFactory { get; set; } = default!;

    /// <summary>
    /// Route value; null means a new report. After a successful create, SaveReport stores the new
    /// id here, so later saves on this page take the update path.
    /// </summary>
    [Parameter] public Guid? Id { get; set; }

    /// <summary>
    /// Single working model for both create and edit; it starts as a table visual over workflow
    /// data.
    /// </summary>
    private CreateCustomReportRequest report = new()
    {
        VisualType = ReportVisualType.Table,
        DataSourceType = ReportDataSourceType.Workflow
    };
    private List<WorkflowDefinitionDto>? workflows;
    /// <summary>
    /// Field keys in click order; each key must match a Name in availableFields or the next rebuild
    /// drops it.
    /// </summary>
    private List<string> selectedFields = new();
    /// <summary>
    /// Name is the key stored in selectedFields, Label is the display text and Icon is the icon
    /// name shown beside it.
    /// </summary>
    private List<(string Name, string Label, string Icon)> availableFields = new();

    /// <summary>
    /// These stay Guid.Empty when the claim is missing or is not a Guid, and are then sent
    /// unchanged in the create query string.
    /// </summary>
    private Guid CurrentUserId = Guid.Empty;
    private Guid CurrentTenantId = Guid.Empty;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var authState = await AuthStateProvider.GetAuthenticationStateAsync();
            var user = authState.User;
            var userIdClaim = user.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            var tenantIdClaim = user.FindFirst("TenantId")?.Value;

            if (Guid.TryParse(userIdClaim, out var uid)) CurrentUserId = uid;
            if (Guid.TryParse(tenantIdClaim, out var tid)) CurrentTenantId = tid;
        }
        catch(Exception ex)
        {
            // An auth failure is only logged; the ids keep their empty values and loading goes on.
            Console.WriteLine("Auth Error: " + ex.Message);
        }

        try
        {
            var client = ClientFactory.CreateClient("workflow");
            workflows = await client.GetFromJsonAsync<List<WorkflowDefinitionDto>>("/api/workflow-definitions");
        }
        catch(Exception ex)
        {
             Console.WriteLine("Error loading workflows: " + ex.Message);
             // An empty list lets UpdateAvailableFields still add the fixed workflow fields for a
             // new report.
             workflows = new();
             Snackbar.Add(string.Format(Loc["Common_DataLoadError"].Value, ex.Message), Severity.Error);
             // Without the workflows an existing report's form fields would be dropped on save.
             if (Id.HasValue) { Navigation.NavigateTo("/reports/custom"); return; }
        }

        if (Id.HasValue)
        {
            try
            {
                var client = ClientFactory.CreateClient("reporting");
                // The DTO and the request are different types, so the fields are copied one by one
                // below.
                var existingReport = await client.GetFromJsonAsync<CustomReportDto>($"/api/customreports/{Id.Value}");
                if (existingReport != null)
                {
                    report.Name = existingReport.Name;
                    report.Description = existingReport.Description;
                    report.DataSourceType = existingReport.DataSourceType;
                    report.WorkflowDefinitionId = existingReport.WorkflowDefinitionId;
                    report.VisualType = existingReport.VisualType;
                    report.FiltersJson = existingReport.FiltersJson;
                    report.ChartConfigJson = existingReport.ChartConfigJson;
                    report.IsPublished = existingReport.IsPublished;
                    
                    if (!string.IsNullOrEmpty(existingReport.SelectedFieldsJson))
                    {
                        try {
                             // A parse exception is ignored, leaving selectedFields empty rather
                             // than stopping the page load.
                             selectedFields = JsonSerializer.Deserialize<List<string>>(existingReport.SelectedFieldsJson) ?? new();
                        } catch {}
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading report {Id}: {ex.Message}");
                Snackbar.Add(string.Format(Loc["Common_DataLoadError"].Value, ex.Message), Severity.Error);
                Navigation.NavigateTo("/reports/custom");
                return;
            }
        }
        // Runs after both loads so saved selections can be checked against the fields the chosen
        // workflow actually offers.
        UpdateAvailableFields();
    }

    private void OnWorkflowChanged(Guid? workflowId)
    {
        report.WorkflowDefinitionId = workflowId;
        UpdateAvailableFields();
    }

    private void OnDataSourceTypeChanged(ReportDataSourceType type)
    {
        report.DataSourceType = type;
        if (type != ReportDataSourceType.Workflow)
        {
            // A workflow id only has meaning for the workflow source, so it is cleared for any
            // other source.
            report.WorkflowDefinitionId = null;
        }
        UpdateAvailableFields();
    }

    private void UpdateAvailableFields()
    {
        // The list is rebuilt from scratch on each call, so nothing from a previous workflow or
        // source remains.
        availableFields.Clear();

        if (report.DataSourceType == ReportDataSourceType.Workflow)
        {
            availableFields.Add(("StartedAt", "Başlangıç Tarihi", "calendar_today"));
            availableFields.Add(("Status", Loc["AppRepDes_FieldStatus"].Value, "pending"));
            availableFields.Add(("Initiator", "Başlatan", "person"));

            if (report.WorkflowDefinitionId.HasValue && workflows != null)
            {
                var wfDef = workflows.FirstOrDefault(w => w.Id == report.WorkflowDefinitionId.Value);
                if (wfDef != null && !string.IsNullOrWhiteSpace(wfDef.DefinitionJson))
                {
                    try 
                    {
                        // Case-insensitive so the definition JSON may use camelCase or PascalCase
                        // property names.
                        var graph = JsonSerializer.Deserialize<GraphData>(wfDef.DefinitionJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        
                        // Global Form Fields
                        if (graph?.FormFields != null && graph.FormFields.Any())
                        {
                            foreach (var field in graph.FormFields)
                            {
                                var displayLabel = string.IsNullOrWhiteSpace(field.Label) ? field.Name : field.Label;
                                // Global form fields get the "Form." key prefix and are added
                                // without a duplicate check; an empty Label falls back to the
                                // field name.
                                availableFields.Add(("Form." + field.Name, "Form: " + displayLabel, "text_fields"));
                            }
                        }
                        
                        // Global Variables
                        if (graph?.Variables != null && graph.Variables.Any())
                        {
                            foreach (var variable in graph.Variables)
                            {
                                // Variables share the "Form." prefix and are labeled with their
                                // bare name, so a variable named like a form field yields two
                                // entries with the same key.
                                availableFields.Add(("Form." + variable.Name, "Form: " + variable.Name, "text_fields"));
                            }
                        }

                        // Node Level Form Fields
                        if (graph?.Nodes != null)
                        {
                            foreach (var node in graph.Nodes)
                            {
                                // A node's FormFields property holds the field list as JSON; its
                                // string form is parsed below as a list of FormField.
                                if (node.Properties != null && node.Properties.TryGetValue("FormFields", out var ffObj) && ffObj != null)
                                {
                                    // Errors are caught per node, so one malformed node does not
                                    // stop the fields of later nodes from being added.
                                    try
                                    {
                                        var ffString = ffObj.ToString();
                                        if (!string.IsNullOrWhiteSpace(ffString))
                                        {
                                            var nodeFields = JsonSerializer.Deserialize<List<FormField>>(ffString, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                                            if (nodeFields != null)
                                            {
                                                foreach (var field in nodeFields)
                                                {
                                                    var displayLabel = string.IsNullOrWhiteSpace(field.Label) ? field.Name : field.Label;
                                                    // Node fields are skipped when the key already
                                                    // exists, e.g. a node field "Amount" is ignored if a
                                                    // global "Form.Amount" was added first.
                                                    if (!availableFields.Any(f => f.Name == "Form." + field.Name))
                                                    {
                                                        availableFields.Add(("Form." + field.Name, "Form: " + displayLabel, "text_fields"));
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex) { Console.WriteLine("Error parsing node form fields: " + ex.Message); }
                                }
                            }
                        }
                    }
                    catch(Exception ex) { Console.WriteLine("Error parsing workflow JSON: " + ex.Message); }
                }
            }
        }
        else if (report.DataSourceType == ReportDataSourceType.Dataset)
        {
            // Dataset sources offer only these two fixed fields; any other source type gets an
            // empty list, which clears every selection below.
            availableFields.Add(("Id", Loc["AppRepDes_FieldId"].Value, "tag"));
            availableFields.Add(("CreatedAt", Loc["AppRepDes_FieldCreated"].Value, "calendar_today"));
        }

        // Example: with selections ["Status", "Form.Amount"] and a newly chosen workflow lacking
        // Amount, only ["Status"] remains.
        selectedFields.RemoveAll(sf => !availableFields.Any(af => af.Name == sf));
        // Keeps the request JSON in step with the pruned list, since saving reads
        // SelectedFieldsJson and not selectedFields.
        report.SelectedFieldsJson = JsonSerializer.Serialize(selectedFields);
    }

    private void ToggleField(string fieldName)
    {
        if (selectedFields.Contains(fieldName))
            selectedFields.Remove(fieldName);
        else
            selectedFields.Add(fieldName);
        
        // Re-serialized after every toggle so the request always matches what is ticked.
        report.SelectedFieldsJson = JsonSerializer.Serialize(selectedFields);
    }

    /// <summary>
    /// Returns true only on a success status code; navigateAfterSave is false when the caller
    /// decides where to go next.
    /// </summary>
    private async Task<bool> SaveReport(bool navigateAfterSave = true)
    {
        var client = ClientFactory.CreateClient("reporting");
        HttpResponseMessage response;

        if (Id.HasValue)
        {
            // The update request carries no DataSourceType or WorkflowDefinitionId, so those two
            // values are only sent when the report is created.
            var updateReq = new UpdateCustomReportRequest {
                Name = report.Name, Description = report.Description,
                SelectedFieldsJson = report.SelectedFieldsJson, FiltersJson = report.FiltersJson,
                VisualType = report.VisualType, ChartConfigJson = report.ChartConfigJson,
                IsPublished = report.IsPublished
            };
            response = await client.PutAsJsonAsync($"/api/customreports/{Id.Value}", updateReq);
        }
        else
        {
            // Create sends the whole working model, with the tenant and user ids passed in the
            // query string.
            response = await client.PostAsJsonAsync($"/api/customreports?tenantId={CurrentTenantId}&userId={CurrentUserId}", report);
        }

        if (response.IsSuccessStatusCode)
        {
            if (!Id.HasValue)
            {
                var created = await response.Content.ReadFromJsonAsync<CustomReportDto>();
                // If the body reads as null, Id stays unset and a later save posts again.
                if (created != null) Id = created.Id;
            }

            Snackbar.Add(Loc["AppRepDes_SaveSuccess"], Severity.Success);
            if (navigateAfterSave)
            {
                Navigation.NavigateTo("/reports/custom");
            }
            return true;
        }
        else
        {
            // The server's response text is appended to the localized error message.
            var err = await response.Content.ReadAsStringAsync();
            Snackbar.Add($"{Loc["AppRepDes_SaveErr"]} {err}", Severity.Error);
            return false;
        }
    }

    /// <summary>
    /// Checks run in order (name, then workflow for workflow sources, then at least one field) and
    /// stop at the first failure with a warning.
    /// </summary>
    private async Task PreviewReport()
    {
        if (string.IsNullOrWhiteSpace(report.Name))
        {
            Snackbar.Add(Loc["AppRepDes_WarnName"], Severity.Warning);
            return;
        }
        if (report.DataSourceType == ReportDataSourceType.Workflow && report.WorkflowDefinitionId == null)
        {
            Snackbar.Add(Loc["AppRepDes_WarnWf"], Severity.Warning);
            return;
        }
        if (!selectedFields.Any())
        {
            Snackbar.Add(Loc["AppRepDes_WarnField"], Severity.Warning);
            return;
        }

        var dialogResult = await DialogService.ShowMessageBoxAsync(
            Loc["AppRepDes_PrevTitle"], 
            Loc["AppRepDes_PrevConfirm"], 
            yesText: Loc["AppRepDes_BtnSavePrev"], cancelText: "İptal");
            
        // The result is a nullable bool, so closing the box without choosing counts the same as
        // cancel.
        if (dialogResult == true)
        {
            // Saving without navigating keeps the list-page redirect from replacing the viewer
            // navigation below.
            var saved = await SaveReport(navigateAfterSave: false);
            if (!saved) return;

            // Id is set by SaveReport for new reports; if it stayed null this yields Guid.Empty.
            var finalId = Id.GetValueOrDefault();
            Navigation.NavigateTo($"/reports/view/{finalId}");
        }
    }
}
