/*
 * Shows one workflow instance read-only: it fetches the instance details and audit log through the
 * "workflow" HTTP client, parses the instance's context data for display, and draws the workflow
 * definition in a WorkflowDesigner with visited steps and traversed links marked. LoadData runs
 * during initialization and only stores the definition JSON and sets flags. OnAfterRenderAsync
 * takes that JSON once the designer field is set, calls InitializeDiagram, and then runs a page
 * script that repaints green link paths and their arrow markers. The _disposed flag is shared by
 * every async step, so that error messages, diagram building and re-renders stop once the
 * component is torn down.
 */
using System.Net.Http.Json;
using System.Text.Json;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;
using FendaVio.UI.Components.Workflow;
using Blazor.Diagrams.Core.Models;
using Blazor.Diagrams.Core.Geometry;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using FendaVio.Shared.Resources;
using FendaVio.UI.Components;
using FendaVio.UI.Services;
using Microsoft.JSInterop;

namespace FendaVio.UI.Pages.Workflows;

[Authorize]
[Route("/workflows/view/{InstanceId:guid}")]
public partial class Viewer : ComponentBase, IDisposable
{
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IHttpClientFactory ClientFactory { get; set; } = null!;
    
    [Parameter] public Guid InstanceId { get; set; }
    
    private WorkflowInstanceDetailsDto? Instance = null;
    private List<WorkflowAuditLogDto>? AuditLogs = null;
    private Dictionary<string, object>? ContextData = null;
    private WorkflowDesigner? _designer;
    private ConfirmDialog? _confirmDialog;
    /// <summary>
    /// Filled by InitializeDiagram with the ids of links drawn green; only its count is read, to
    /// decide whether the recolor script runs.
    /// </summary>
    private List<string> _traversedLinkIds = new();
    private bool ShowDesigner = false;
    private string? ErrorMessage = null;
    private bool _disposed = false;
    /// <summary>
    /// Set at the end of every LoadData outcome that runs while the component is not disposed,
    /// including error outcomes.
    /// </summary>
    private bool _dataLoaded = false;
    /// <summary>
    /// Hands the definition from LoadData to OnAfterRenderAsync; it is cleared on first use so the
    /// diagram is built at most once.
    /// </summary>
    private string? _definitionJsonForDiagram;
    
    public void Dispose()
    {
        // Only raises the flag; pending awaits still finish, but each later step checks it before
        // touching state or the diagram.
        _disposed = true;
    }
    
    protected override async Task OnInitializedAsync()
    {
        await LoadData();
    }
    
    /// <summary>
    /// Runs after every render but builds the diagram only when data is loaded, the definition is
    /// still pending, the designer is shown and the designer field is non-null, so early renders
    /// simply pass through.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // OnInitializedAsync'te data yüklendiyse, diyagramı ilk render sonrası başlat
        if (_dataLoaded && !string.IsNullOrEmpty(_definitionJsonForDiagram) && ShowDesigner && _designer != null)
        {
            var json = _definitionJsonForDiagram;
            // Cleared before the awaits below, so a render that happens during the delays cannot
            // start a second initialization.
            _definitionJsonForDiagram = null; // bir kez kullan
            
            // Blazor render cycle'ının tamamlanmasını bekle
            await Task.Delay(200);
            
            // The component may have been disposed during the delay.
            if (!_disposed)
            {
                if (_designer?.Diagram != null)
                {
                    // A failure here is only logged, and the recolor and re-render steps still
                    // run.
                    try { await InitializeDiagram(json); } catch (Exception ex) { Console.WriteLine($"Diagram init error in OnAfterRender: {ex.Message}"); }
                    // Yolu işaretledikten sonra yeşil renk DOM enjeksiyonu yap
                    if (_traversedLinkIds.Count > 0)
                    {
                        try
                        {
                            // Gives the refresh triggered at the end of InitializeDiagram time to
                            // reach the DOM before the script inspects it.
                            await Task.Delay(300);
                            // The script scans every path under the diagram canvas or any svg on
                            // the page and re-applies green where the stroke is green in either
                            // hex or rgb form (#28a745 equals rgb(40, 167, 69)). Then, for every g
                            // element whose first path is green, it fills that group's last path
                            // green so the arrow marker matches the link.
                            var colorScript = @"
(function() {
    var GREEN = '#28a745';
    var allPaths = document.querySelectorAll('.diagram-canvas path, svg path');
    allPaths.forEach(function(p) {
        var stroke = p.getAttribute('stroke') || p.style.stroke || '';
        var fill = p.getAttribute('fill') || p.style.fill || '';
        // Blazor.Diagrams green link paths (stroke veya CSS style)
        if (stroke === GREEN || stroke === 'rgb(40, 167, 69)' ||
            (p.style && (p.style.stroke === GREEN || p.style.stroke === 'rgb(40, 167, 69)'))) {
            p.setAttribute('stroke', GREEN);
            p.style.stroke = GREEN;
        }
    });
    // Ayrıca tüm <g> elementleri içindeki ilk path'i (link gövdesi) kontrol et
    document.querySelectorAll('g').forEach(function(g) {
        var firstPath = g.querySelector('path');
        if (firstPath) {
            var s = firstPath.getAttribute('stroke') || firstPath.style.stroke || '';
            if (s && (s.toLowerCase() === GREEN || s === 'rgb(40, 167, 69)')) {
                var markerPath = g.querySelector('path:last-child');
                if (markerPath) {
                    markerPath.setAttribute('fill', GREEN);
                    markerPath.style.fill = GREEN;
                }
            }
        }
    });
})();";
                            // Runs the script through the browser's global eval function; any
                            // error from it is swallowed.
                            await JS.InvokeVoidAsync("eval", colorScript);
                        }
                        catch { }
                    }
                    // Re-renders so the rebuilt diagram and any ErrorMessage set by
                    // InitializeDiagram appear.
                    SafeStateHasChanged();
                }
            }
        }
    }
    
    private void SafeStateHasChanged()
    {
        if (_disposed) return;

        // Every exception is swallowed, so a failed re-render never surfaces to the caller.
        try { StateHasChanged(); }
        catch (ObjectDisposedException) { }
        catch (Exception) { }
    }
    
    private async Task LoadData()
    {
        try
        {
            // Relative URLs below resolve against the base address configured for this named
            // client.
            var http = ClientFactory.CreateClient("workflow");
            
            // 1. İş detayını yükle
            Instance = await http.GetFromJsonAsync<WorkflowInstanceDetailsDto>($"/api/workflow-instances/{InstanceId}");
            
            // 2. Audit logları yükle
            AuditLogs = await http.GetFromJsonAsync<List<WorkflowAuditLogDto>>($"/api/workflow-audit/{InstanceId}");
            
            // 3. Context verisini deserialize et
            if (Instance != null && !string.IsNullOrEmpty(Instance.ContextDataJson))
            {
                try
                {
                    // With object as the value type, System.Text.Json yields JsonElement values,
                    // which is why FormatValue has a JsonElement branch.
                    ContextData = JsonSerializer.Deserialize<Dictionary<string, object>>(Instance.ContextDataJson, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });
                }
                catch
                {
                    // Malformed context JSON leaves the page without context data instead of
                    // failing the whole load.
                    ContextData = null;
                }
            }
            
            // 4. Diyagram verisini yükle + render - diyagramı bir kez yüklüyoruz
            if (!_disposed)
            {
                // Without a definition the designer stays hidden and a localized not-found message
                // is shown instead.
                if (Instance != null && !string.IsNullOrEmpty(Instance.DefinitionJson))
                {
                    _definitionJsonForDiagram = Instance.DefinitionJson;
                    ShowDesigner = true;
                    _dataLoaded = true;
                }
                else
                {
                    ErrorMessage = Loc["Viewer_Err_DetailsNotFound"].ToString();
                    _dataLoaded = true;
                }
            }
        }
        catch (Exception ex)
        {
            // Also reached for non-success HTTP responses, since GetFromJsonAsync throws on those;
            // the exception message fills the localized template's placeholder.
            if (!_disposed)
            {
                ErrorMessage = string.Format(Loc["Viewer_Err_LoadData"].ToString(), ex.Message);
                Console.WriteLine($"Load error: {ex.Message}");
                _dataLoaded = true;
            }
        }
    }
    
    /// <summary>
    /// Rebuilds the diagram from the definition JSON: nodes first, then links between them, marking
    /// titles and link colours from the instance's current step and its audit log.
    /// </summary>
    private async Task InitializeDiagram(string json)
    {
        if (_disposed) return;

        try
        {
            var graph = JsonSerializer.Deserialize<GraphData>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            
            if (graph == null) return;
            
            if (_designer.Diagram != null)
            {
                // Refresh stays suspended while nodes and links are replaced; the finally block
                // turns it back on and refreshes even if building fails.
                _designer.Diagram.SuspendRefresh = true;
                _designer.Diagram.Nodes.Clear();
                _designer.Diagram.Links.Clear();
                
                foreach (var nodeData in graph.Nodes)
                {
                    // A zero coordinate is treated as unset and staggered by the number of nodes
                    // already added, per axis: the third node with X 0 and Y 80 lands at (200,
                    // 80).
                    var x = nodeData.X != 0 ? nodeData.X : 100 + _designer.Diagram.Nodes.Count * 50;
                    var y = nodeData.Y != 0 ? nodeData.Y : 100 + _designer.Diagram.Nodes.Count * 50;
                    
                    var nodeId = nodeData.Id;
                    // A duplicate id gets a fresh GUID, so links, which match on the original id,
                    // attach to the first node that carried it.
                    if (_designer.Diagram.Nodes.Any(existing => existing.Id == nodeId))
                    {
                        nodeId = Guid.NewGuid().ToString();
                    }
                    
                    var node = new WorkflowNodeModel(nodeId, new Point(x, y), nodeData.Type ?? "Task");
                    node.Title = nodeData.Title;
                    
                    // Start gets only a right port, End only a left port, Form gets none here, and
                    // every other type gets both; a link touching a node without ports is dropped
                    // below.
                    if (nodeData.Type == "Start")
                    {
                        node.AddPort(PortAlignment.Right);
                    }
                    else if (nodeData.Type == "End")
                    {
                        node.AddPort(PortAlignment.Left);
                    }
                    else if (nodeData.Type != "Form")
                    {
                        node.AddPort(PortAlignment.Left);
                        node.AddPort(PortAlignment.Right);
                    }
                    
                    // Title prefix precedence: the current step gets the play mark, else a step
                    // with a StepExecuted entry gets a check, else a Completed instance's End node
                    // gets a check if any Completed event exists. These id comparisons are exact
                    // and case-sensitive.
                    if (nodeData.Id == Instance?.CurrentStep)
                    {
                        node.Title = "▶️ " + nodeData.Title;
                    }
                    else if (AuditLogs != null && AuditLogs.Any(l => l.StepId == nodeData.Id && l.EventType == "StepExecuted"))
                    {
                        if (nodeData.Id != Instance?.CurrentStep)
                        {
                            node.Title = "✅ " + nodeData.Title;
                        }
                    }
                    else if (Instance?.Status == "Completed" && nodeData.Type == "End")
                    {
                        // If the instance is completed but StepExecuted got overwritten by CurrentStep being null, 
                        // we can still mark the End node as visited if there's a "Completed" audit log.
                        if (AuditLogs != null && AuditLogs.Any(l => l.EventType == "Completed"))
                        {
                            node.Title = "✅ " + nodeData.Title;
                        }
                    }
                    
                    _designer.Diagram.Nodes.Add(node);
                }
                
                // İş Akışının Geçilen Yolunu Belirle (Visited Steps)
                var visitedSteps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                
                // Any audit entry with a step id counts, whatever its event type; ids are trimmed
                // and compared case-insensitively, unlike the title checks above.
                if (AuditLogs != null)
                {
                    foreach (var log in AuditLogs)
                    {
                        if (!string.IsNullOrEmpty(log.StepId))
                        {
                            visitedSteps.Add(log.StepId.Trim());
                        }
                    }
                }
                
                if (Instance != null && !string.IsNullOrEmpty(Instance.CurrentStep))
                {
                    // The current step is added untrimmed.
                    visitedSteps.Add(Instance.CurrentStep);
                }
                
                foreach (var linkData in graph.Links)
                {
                    var source = _designer.Diagram.Nodes.FirstOrDefault(n => n.Id == linkData.SourceId);
                    var target = _designer.Diagram.Nodes.FirstOrDefault(n => n.Id == linkData.TargetId);
                    
                    if (source != null && target != null)
                    {
                        // Prefers the source's right port and the target's left port, falling back
                        // to the first port of any alignment.
                        var sourcePort = source.Ports.FirstOrDefault(p => p.Alignment == PortAlignment.Right) 
                                       ?? source.Ports.FirstOrDefault();
                        var targetPort = target.Ports.FirstOrDefault(p => p.Alignment == PortAlignment.Left) 
                                       ?? target.Ports.FirstOrDefault();
                        
                        if (sourcePort != null && targetPort != null)
                        {
                            var link = new LinkModel(sourcePort, targetPort);
                            
                            // A label wins over a condition; a link with neither stays unlabelled.
                            if (!string.IsNullOrEmpty(linkData.Label))
                            {
                                link.AddLabel(linkData.Label);
                            }
                            else if (!string.IsNullOrEmpty(linkData.Condition))
                            {
                                link.AddLabel(linkData.Condition);
                            }
                            
                            // Direction and branch choice are not checked: with A, B and C
                            // visited, links A→B, B→C and any C→A are all drawn green.
                            bool isTraversed = visitedSteps.Contains(linkData.SourceId) && visitedSteps.Contains(linkData.TargetId);
                            if (isTraversed)
                            {
                                link.Width = 1.5;
                                link.Color = "#28a745";
                                link.TargetMarker = LinkMarker.Arrow;
                                // marker rengi CSS ile zorla (Blazor.Diagrams markeri default siyah render ediyor)
                                _traversedLinkIds.Add(link.Id);
                            }
                            else
                            {
                                link.Color = "#b0b0b0";
                                link.Width = 1.0;
                                link.TargetMarker = LinkMarker.Arrow;
                            }
                            
                            _designer.Diagram.Links.Add(link);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The diagram keeps whatever nodes and links were added before the failure.
            ErrorMessage = string.Format(Loc["Viewer_Err_LoadDiagram"].ToString(), ex.Message);
            Console.WriteLine($"Diagram init error: {ex.Message}");
        }
        finally
        {
            if (_designer != null && _designer.Diagram != null && !_disposed)
            {
                try
                {
                    _designer.Diagram.SuspendRefresh = false;
                    _designer.Diagram.Refresh();
                }
                catch { }
            }
        }
    }
    
    /// <summary>
    /// Maps an instance status to badge CSS classes; an unknown status gets the neutral style.
    /// </summary>
    private string GetStatusClass(string status) => status switch
    {
        "Running" => "bg-primary/10 text-primary border border-primary/20",
        "Completed" => "bg-success/10 text-success border border-success/20",
        "Failed" => "bg-error/10 text-error border border-error/20",
        "Suspended" => "bg-warning/10 text-warning border border-warning/20",
        _ => "bg-surface-container-highest text-on-surface-variant border border-outline-variant/20"
    };
    
    /// <summary>
    /// Unknown event types are shown as their raw value instead of a localized label.
    /// </summary>
    private string GetEventLabel(string type) => type switch
    {
        "Started" => Loc["Event_Started"].ToString(),
        "StepExecuted" => Loc["Event_StepExecuted"].ToString(),
        "TaskCreated" => Loc["Event_TaskCreated"].ToString(),
        "TaskCompleted" => Loc["Event_TaskCompleted"].ToString(),
        "Resumed" => Loc["Event_Resumed"].ToString(),
        "Completed" => Loc["Event_Completed"].ToString(),
        "Escalation" => Loc["Event_Escalation"].ToString(),
        _ => type
    };
    
    /// <summary>
    /// Checks run in order: null, JsonElement, the file: prefix, bool, then plain ToString, so a
    /// JsonElement never reaches the later checks.
    /// </summary>
    private string FormatValue(object? value)
    {
        if (value == null) return "-";
        var str = value.ToString();
        if (str == null) return "-";
        
        if (value is JsonElement je)
        {
            // Examples: 3 gives "3", 2.5 gives "2.50" in the current culture's N2 format, and a
            // three-item array gives "[3 öğe]".
            var result = je.ValueKind switch
            {
                JsonValueKind.True => Loc["Common_Yes"].ToString(),
                JsonValueKind.False => Loc["Common_No"].ToString(),
                JsonValueKind.Null => "-",
                JsonValueKind.Number => je.TryGetInt64(out var whole) ? whole.ToString() : je.GetDouble().ToString("N2"),
                JsonValueKind.Array => $"[{je.GetArrayLength()} öğe]",
                JsonValueKind.Object => "{...}",
                JsonValueKind.String => je.GetString() ?? str,
                _ => str
            };
            
            // file: prefix'ini ekranda gösterme, temizle
            if (result != null && result.StartsWith("file:"))
                return "📎 " + result.Substring(5);
                
            // Removing the five-character "file:" prefix above turns "file:report.pdf" into the
            // clip icon followed by "report.pdf".
            return result ?? "-";
        }
        
        // file: prefix'i varsa (file upload yolunu temsil ediyor)
        if (str.StartsWith("file:"))
            return "📎 " + str.Substring(5);
        
        // Only reached by values that are not JsonElement, such as a bool placed in the dictionary
        // directly.
        if (value is bool b)
            return b ? Loc["Common_Yes"].ToString() : Loc["Common_No"].ToString();
        
        return str;
    }
}
