/*
 * Edits the settings of a workflow diagram's selected node, link, port or group. Almost all state
 * lives in the parameter dictionaries, keyed by node, link or port id, and the methods change
 * those dictionaries in place, so the caller that passed them in sees every change. Getters return
 * a default when a key is missing, and many setters remove the key when given an empty value.
 * Lists such as form fields, form views and initiator form ids are stored as JSON strings in
 * NodeProperties and parsed again on every read. On init it fetches data sources, departments and
 * positions over named HTTP clients; a failed fetch is logged to the console.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Blazor.Diagrams.Core.Models;
using FendaVio.Shared.Dtos;
using MudBlazor;
using FendaVio.Shared.Models;

namespace FendaVio.UI.Components.Workflow;

[Authorize]
public partial class WorkflowPropertiesPanel : ComponentBase
{
    /// <summary>
    /// Resolves two named clients: "identity" for departments and positions, and "account" for data
    /// sources.
    /// </summary>
    [Inject] public IHttpClientFactory ClientFactory { get; set; } = default!;
    [Inject] public ISnackbar Snackbar { get; set; } = default!;
    /// <summary>
    /// Null when no node is selected; the handlers that use it return early or do nothing in that
    /// case.
    /// </summary>
    [Parameter] public NodeModel? SelectedNode { get; set; }
    [Parameter] public LinkModel? SelectedLink { get; set; }
    /// <summary>
    /// Dereferenced with ! by RefreshDiagram, the group helpers, RemovePort and the form node
    /// queries, so those throw if no diagram was passed.
    /// </summary>
    [Parameter] public Blazor.Diagrams.Core.Diagram? Diagram { get; set; }
    /// <summary>
    /// Node id to a type string such as "Start", "End" or "Form"; IsDefaultPort treats a node with
    /// no entry as "Task".
    /// </summary>
    [Parameter] public Dictionary<string, string> NodeTypes { get; set; } = new();
    [Parameter] public Dictionary<string, string> NodeApprovers { get; set; } = new();
    [Parameter] public Dictionary<string, string> NodeDurations { get; set; } = new();
    [Parameter] public Dictionary<string, string> NodeSlas { get; set; } = new();
    [Parameter] public Dictionary<string, string> SubWorkflowIds { get; set; } = new();
    /// <summary>
    /// Per node, a map of HTTP setting names to values; GetHttpProperty fills in defaults for
    /// missing names.
    /// </summary>
    [Parameter] public Dictionary<string, Dictionary<string, string>> NodeHttpProperties { get; set; } = new();
    /// <summary>
    /// General per-node property bag; the setters here store strings, and some of those strings are
    /// JSON arrays.
    /// </summary>
    [Parameter] public Dictionary<string, Dictionary<string, object>> NodeProperties { get; set; } = new();
    [Parameter] public Dictionary<string, string> LinkConditions { get; set; } = new();
    [Parameter] public Dictionary<string, string> LinkLabels { get; set; } = new();
    /// <summary>
    /// Port id to label text; GetAvailableSourceLabels reads it to offer labels for a link.
    /// </summary>
    [Parameter] public Dictionary<string, string> PortLabels { get; set; } = new();
    [Parameter] public List<UserDto> UserList { get; set; } = new();
    [Parameter] public List<RoleDto> RoleList { get; set; } = new();
    [Parameter] public List<WorkflowDefinitionDto> AvailableWorkflows { get; set; } = new();
    [Parameter] public bool CanEdit { get; set; }

    // Form Designer State
    private bool ShowFormDesigner = false;
    /// <summary>
    /// Working copies edited while the form designer is open; only SaveFormDesigner writes them
    /// back to NodeProperties, and CloseFormDesigner discards them.
    /// </summary>
    private List<FormField> FormFields = new();
    private List<FormView> FormViews = new();

    // Script Validation State
    private bool _preScriptValidating = false;
    private string? _preScriptError = null;
    private bool _preScriptSuccess = false;
    private bool _postScriptValidating = false;
    private string? _postScriptError = null;
    private bool _postScriptSuccess = false;

    // Data Sources
    private List<DataSourceDefinition> _dataSources = new();

    /// <summary>
    /// The three loads run one after another, and each catches its own exceptions, so one failed
    /// request does not stop the others.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadDataSources();
        await LoadDepartments();
        await LoadPositions();
    }

    /// <summary>
    /// "Initiator" sets the approver to "initiator" and "SkipManager" sets "manager:2"; "Position",
    /// "FormVariable" and "Fixed" leave the current approver alone; any other value clears it.
    /// SetNodeProperty also refreshes the diagram, so Diagram must be set.
    /// </summary>
    private void OnAssignmentTypeChanged(string value)
    {
        if (SelectedNode == null) return;
        SetNodeProperty(SelectedNode.Id, "AssignmentType", value);

        if (value == "Initiator")
        {
            SetApprover(SelectedNode.Id, "initiator");
        }
        else if (value == "SkipManager") 
        {
            SetApprover(SelectedNode.Id, "manager:2");
        }
        else if (value != "Position" && value != "FormVariable" && value != "Fixed")
        {
            // An empty value makes SetApprover remove the entry rather than store an empty string.
            SetApprover(SelectedNode.Id, ""); 
        }
    }



    /// <summary>
    /// Option lists filled during init; departments stay empty if its request fails.
    /// </summary>
    private List<string> _positions = new();
    private List<string> _departments = new();

    private async Task LoadPositions()
    {
        try
        {
            var client = ClientFactory.CreateClient("identity");
            var definitions = await client.GetFromJsonAsync<List<OrganizationDefinitionDto>>("api/definitions") 
                              ?? new List<OrganizationDefinitionDto>();
            
            // Keeps only "Position" definitions that have a name, then drops duplicates and sorts
            // them, e.g. B, A, B becomes A, B.
            _positions = definitions.Where(d => d.Type == "Position" && !string.IsNullOrEmpty(d.Name))
                                     .Select(d => d.Name!)
                                     .Distinct()
                                     .OrderBy(x => x)
                                     .ToList();
        }
        catch (Exception ex)
        {
            System.Console.WriteLine("Error loading positions: " + ex.Message);
            // If the request fails, positions fall back to the distinct, sorted Position values
            // found on the users that were passed in.
            if (UserList != null)
            {
                _positions = UserList.Where(u => !string.IsNullOrEmpty(u.Position))
                                     .Select(u => u.Position!)
                                     .Distinct()
                                     .OrderBy(x => x)
                                     .ToList();
            }
        }
    }

    private async Task LoadDepartments()
    {
        try
        {
            var client = ClientFactory.CreateClient("identity");
            var departments = await client.GetFromJsonAsync<List<string>>("api/organization/departments");
            // A null response body is treated as an empty list.
            _departments = departments ?? new List<string>();
        }
        catch (Exception ex)
        {
             System.Console.WriteLine("Error loading departments: " + ex.Message);
        }
    }

    private async Task LoadDataSources()
    {
        // Skips the request once sources are loaded; if the last load gave an empty list, the next
        // call fetches again.
        if (_dataSources.Any()) return;

        try
        {
            var client = ClientFactory.CreateClient("account");
             var sources = await client.GetFromJsonAsync<List<DataSourceDefinition>>("/api/datasources");
             _dataSources = sources ?? new List<DataSourceDefinition>();
        }
        catch (Exception ex)
        {
             System.Console.WriteLine("Error loading data sources: " + ex.Message);
        }
    }
    
    /// <summary>
    /// Throws if Diagram is null.
    /// </summary>
    private void RefreshDiagram() => Diagram!.Refresh();

    // --- APPROVER LOGIC ---

    private string GetApprover(string nodeId) => NodeApprovers.ContainsKey(nodeId) ? NodeApprovers[nodeId] : "";
    
    /// <summary>
    /// Removing the key on empty keeps "no approver" in a single form: the key is absent, and
    /// GetApprover then returns "".
    /// </summary>
    private void SetApprover(string nodeId, string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            if (NodeApprovers.ContainsKey(nodeId)) NodeApprovers.Remove(nodeId);
        }
        else
        {
            NodeApprovers[nodeId] = value;
        }
    }

    // --- SLA DURATION LOGIC ---

    private string GetDuration(string nodeId)
    {
        // Reading has a side effect: a missing or blank duration is written back as "1m", so just
        // showing a node gives it a stored duration.
        if (!NodeDurations.ContainsKey(nodeId) || string.IsNullOrWhiteSpace(NodeDurations[nodeId]))
            NodeDurations[nodeId] = "1m";
        return NodeDurations[nodeId];
    }
    
    private void SetDuration(string nodeId, string value)
    {
        // Blank input resets to "1m"; other input is trimmed, e.g. " 2h " is stored as "2h".
        if (string.IsNullOrWhiteSpace(value)) NodeDurations[nodeId] = "1m";
        else NodeDurations[nodeId] = value.Trim();
    }

    // --- HTTP LOGIC ---

    private string GetHttpProperty(string nodeId, string propertyName)
    {
        // A stored value wins even if it is an empty string; defaults apply only when the key is
        // absent.
        if (NodeHttpProperties.ContainsKey(nodeId) && NodeHttpProperties[nodeId].ContainsKey(propertyName))
            return NodeHttpProperties[nodeId][propertyName];
        
        // Defaults: Method "GET", Timeout "30", ContentType "application/json", and "" for any
        // other name.
        return propertyName switch
        {
            "Method" => "GET",
            "Timeout" => "30",
            "ContentType" => "application/json",
            _ => ""
        };
    }
    
    private void SetHttpProperty(string nodeId, string propertyName, string value)
    {
        if (!NodeHttpProperties.ContainsKey(nodeId))
            NodeHttpProperties[nodeId] = new Dictionary<string, string>();
        
        // A null value is stored as "" so later reads never return null.
        NodeHttpProperties[nodeId][propertyName] = value ?? "";
    }

    // --- GROUP LOGIC ---

    private string GetGroupColor(string nodeId)
    {
        // The id passed as nodeId is matched against group ids; a missing group, or one that is
        // not a WorkflowGroupModel, gives the default color "#6366f1".
        var group = Diagram!.Groups.FirstOrDefault(g => g.Id == nodeId) as WorkflowGroupModel;
        return group?.GroupColor ?? "#6366f1";
    }

    private void SetGroupColor(string nodeId, string value)
    {
        var group = Diagram!.Groups.FirstOrDefault(g => g.Id == nodeId) as WorkflowGroupModel;
        // An empty color is ignored, and the diagram is redrawn only when the color actually
        // changes.
        if (group != null && !string.IsNullOrEmpty(value))
        {
            group.GroupColor = value;
            RefreshDiagram();
        }
    }

   

    // --- SUB-WORKFLOW LOGIC ---

  

    private string GetSubWorkflowId(string nodeId) => SubWorkflowIds.ContainsKey(nodeId) ? SubWorkflowIds[nodeId] : "";
    
    private void SetSubWorkflowId(string nodeId, string value) 
    { 
         // Same pattern as the approver: an empty id removes the entry.
         if (string.IsNullOrEmpty(value)) 
         {
             if (SubWorkflowIds.ContainsKey(nodeId)) SubWorkflowIds.Remove(nodeId);
         }
         else
         {
             SubWorkflowIds[nodeId] = value;
         }
    }

    // --- SLA LOGIC ---

    private string GetSlaMinutes(string nodeId) => NodeSlas.ContainsKey(nodeId) ? NodeSlas[nodeId] : "";

    private void SetSlaMinutes(string nodeId, string value)
    {
        // The value is stored as given, with no check that it is a number.
        if (string.IsNullOrEmpty(value))
        {
            if (NodeSlas.ContainsKey(nodeId)) NodeSlas.Remove(nodeId);
        }
        else
        {
            NodeSlas[nodeId] = value;
        }
    }

    // --- LINK CONDITION LOGIC ---

    private void SetConditionProperty(string nodeId, string key, string value)
    {
        // Same as SetNodeProperty but without redrawing the diagram.
        if (!NodeProperties.ContainsKey(nodeId))
            NodeProperties[nodeId] = new Dictionary<string, object>();
        NodeProperties[nodeId][key] = value;
    }

    private string GetConditionProperty(string nodeId, string key)
    {
        // Stored objects are turned into text with ToString; a null value gives "".
        if (NodeProperties.TryGetValue(nodeId, out var props) && props.ContainsKey(key))
            return props[key]?.ToString() ?? "";
        return "";
    }
    
    // --- LINK & PORT LOGIC ---

    private string GetLinkColor(LinkModel? link)
    {
        // Returns "" when there is no link or the link has no color.
        return link?.Color ?? "";
    }

    private void SetLinkColor(LinkModel? link, string color)
    {
        if (link == null) return;
        link.Color = color; 
        // Redraws only this link, not the whole diagram.
        link.Refresh();
    }

    private string GetLinkCondition(string linkId)
    {
        // Guards against a null dictionary, which SetLinkCondition also tolerates.
        if (LinkConditions == null || !LinkConditions.ContainsKey(linkId)) return "";
        return LinkConditions[linkId];
    }

    private void SetLinkCondition(string linkId, string value)
    {
        if (LinkConditions == null) return;
        // Whitespace-only input clears the condition; anything else is stored trimmed.
        if (string.IsNullOrWhiteSpace(value))
        {
            if (LinkConditions.ContainsKey(linkId)) LinkConditions.Remove(linkId);
        }
        else
        {
            LinkConditions[linkId] = value.Trim();
        }
    }

    private string GetLinkLabel(string linkId)
    {
        // Missing key means the link has no label.
        if (!LinkLabels.ContainsKey(linkId)) return "";
        return LinkLabels[linkId];
    }

    private void SetLinkLabel(LinkModel? link, string value)
    {
        // Predefined labels also recolor the link: "Onay" or "True" make it green, "Red" or
        // "False" make it red. An empty value drops the stored label and the drawn labels but
        // keeps the current color. "Custom" changes no state and only redraws. Any other value
        // replaces the link's drawn labels with a single label, e.g. "False" stores "False", draws
        // one label and sets the color to #f44336.
        if (link == null) return;

        // Predefined Labels Color Logic
        string? newColor = "";
        string? label = value;

        if (value == "Onay" || value == "True") newColor = "#4caf50"; // Green
        else if (value == "Red" || value == "False") newColor = "#f44336"; // Red

        // Handle "None" selection (empty or null)
        if (string.IsNullOrEmpty(label))
        {
            if (LinkLabels.ContainsKey(link.Id)) LinkLabels.Remove(link.Id);
            link.Labels.Clear();
        }
        else if (label != "Custom")
        {
            // Update State
            LinkLabels[link.Id] = label;
            
            // Update Diagram Label (Force Visual Update)
            link.Labels.Clear();
            link.AddLabel(label);
            
            // Apply Color if defined
            if (!string.IsNullOrEmpty(newColor))
            {
                link.Color = newColor;
            }
        }

        // Runs in every branch, including "Custom", so the link is always redrawn.
        link.Refresh();
    }

    /// <summary>
    /// Gathers the labels a link may use from its source node: the source end may be a port or a
    /// node itself. Only ports aligned Right or Bottom count, they are read in the node's port
    /// order, blank labels are skipped and duplicates are kept.
    /// </summary>
    private List<string> GetAvailableSourceLabels(LinkModel? link)
    {
        var labels = new List<string>();
        if (link == null) return labels;

        // 1. Identify Source Node
        NodeModel? sourceNode = null;
        if (link.Source.Model is PortModel sPort)
            sourceNode = sPort.Parent;
        else if (link.Source.Model is NodeModel sNode)
            sourceNode = sNode;

        if (sourceNode == null) return labels;

        // 2. Find "Label" ports on Source Node
        // We look for ports with Alignment Right or Bottom
        var labelPorts = sourceNode.Ports.Where(p => 
            p.Alignment == Blazor.Diagrams.Core.Models.PortAlignment.Right || 
            p.Alignment == Blazor.Diagrams.Core.Models.PortAlignment.Bottom).ToList();

        // 3. Get Labels defined for those ports
        foreach (var port in labelPorts)
        {
            var portLabel = GetPortLabel(port.Id);
            if (!string.IsNullOrWhiteSpace(portLabel))
            {
                labels.Add(portLabel);
            }
        }

        return labels;
    }

    /// <summary>
    /// An unknown port id has an empty label.
    /// </summary>
    private string GetPortLabel(string portId)
    {
        if (!PortLabels.ContainsKey(portId)) return "";
        return PortLabels[portId];
    }

    private void SetPortLabel(string portId, string value)
    {
        // Stores the value as given, including empty text.
        PortLabels[portId] = value;
    }

    /// <summary>
    /// The new port gets an empty label at once, so it already has an entry in PortLabels.
    /// </summary>
    private void AddPort(NodeModel node, PortAlignment alignment)
    {
        var port = node.AddPort(alignment);
        PortLabels[port.Id] = "";
        RefreshDiagram();
    }

    // Force Remove Port
    private async Task RemovePort(NodeModel node, PortModel port) 
    {
        // 1. Find links attached to this port
        var linksToRemove = Diagram!.Links.Where(link => 
            link.Source.Model == port || link.Target.Model == port).ToList();

        // 2. Remove them from diagram and clean up states
        foreach (var link in linksToRemove)
        {
            // Each attached link's condition entry is dropped along with the link.
            if (LinkConditions.ContainsKey(link.Id)) LinkConditions.Remove(link.Id);
            Diagram.Links.Remove(link);
        }
        
        // small delay to ensure diagram engine processes link removal before node removal
        await System.Threading.Tasks.Task.Delay(50);

        // 3. Remove Port from Node
        node.RemovePort(port);
        
        // 4. Clean up Port Label column state
        if (PortLabels.ContainsKey(port.Id)) PortLabels.Remove(port.Id);
        
        // Redraws the diagram and then asks Blazor to re-render, since this runs after an await.
        RefreshDiagram();
        StateHasChanged(); 
    }

    /// <summary>
    /// Returns true for a port that must stay. For Start, that is its only Right port; for End, its
    /// only Left port; for any other type, the only port of any side. Start and End ports on other
    /// sides are never protected. Example: a Task with two Bottom ports returns false for both, and
    /// with one Bottom port returns true.
    /// </summary>
    private bool IsDefaultPort(NodeModel node, PortModel port)
    {
        var type = NodeTypes.ContainsKey(node.Id) ? NodeTypes[node.Id] : "Task";
        var ports = node.Ports.Where(p => p.Alignment == port.Alignment).ToList();
        
        if (type == "Start" && port.Alignment == PortAlignment.Right && ports.Count <= 1) return true;
        if (type == "End"   && port.Alignment == PortAlignment.Left  && ports.Count <= 1) return true;

        // Prevent removing the *last* port of any alignment from any node to avoid disconnection
        if (type != "Start" && type != "End" && ports.Count <= 1) return true;
        
        return false;
    }

    // --- APPROVAL FORM SELECTION LOGIC ---

    private IReadOnlyCollection<string> GetInitiatorFormIds(string nodeId)
    {
        // The ids are kept as a JSON array string; a missing key, empty text or bad JSON all give
        // an empty list.
        if (NodeProperties.TryGetValue(nodeId, out var props) && props.ContainsKey("InitiatorFormIds"))
        {
            try 
            {
                var json = props["InitiatorFormIds"].ToString();
                if (!string.IsNullOrEmpty(json))
                {
                    return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
                }
            }
            catch { }
        }
        return new List<string>();
    }

    private void SetInitiatorFormIds(string nodeId, IEnumerable<string> values)
    {
        if (!NodeProperties.ContainsKey(nodeId)) NodeProperties[nodeId] = new();
        // Serialized to a JSON string, e.g. ["a","b"], matching the format GetInitiatorFormIds
        // parses.
        var json = System.Text.Json.JsonSerializer.Serialize(values.ToList());
        NodeProperties[nodeId]["InitiatorFormIds"] = json;
    }

    private void OnInitiatorFormsChanged(IReadOnlyCollection<string> values)
    {
        // Ignored when no node is selected.
        if (SelectedNode != null)
        {
            SetInitiatorFormIds(SelectedNode.Id, values);
        }
    }

    private List<NodeModel> GetAvailableFormNodes()
    {
        // Form nodes are those typed "Form"; nodes with no type entry are left out.
        return Diagram!.Nodes.Where(n => NodeTypes.ContainsKey(n.Id) && NodeTypes[n.Id] == "Form").ToList();
    }

    // --- FORM DESIGNER LOGIC ---

    private int GetFieldCount(string nodeId)
    {
        // Parses the whole field list only to count it; a missing key or bad JSON counts as 0.
        if (NodeProperties.TryGetValue(nodeId, out var props) && props.ContainsKey("FormFields"))
        {
            try 
            {
                var json = props["FormFields"].ToString();
                if (!string.IsNullOrEmpty(json))
                {
                    var list = JsonSerializer.Deserialize<List<FormField>>(json);
                    return list?.Count ?? 0;
                }
            }
            catch { }
        }
        return 0;
    }

    /// <summary>
    /// Does nothing without a selected node. Otherwise it first resets both working lists, so a
    /// previously edited node's fields never carry over, then loads fields and views from JSON. A
    /// parse error is logged and leaves that list empty.
    /// </summary>
    private void OpenFormDesigner()
    {
        if (SelectedNode == null) return;
        
        FormFields = new List<FormField>();
        FormViews = new List<FormView>();

        if (NodeProperties.TryGetValue(SelectedNode.Id, out var props))
        {
            if (props.ContainsKey("FormFields"))
            {
                try 
                {
                    var json = props["FormFields"].ToString();
                    if (!string.IsNullOrEmpty(json))
                    {
                        FormFields = JsonSerializer.Deserialize<List<FormField>>(json) ?? new List<FormField>();
                    }
                }
                catch (Exception ex) { System.Console.WriteLine("Form load error: " + ex.Message); }
            }

            if (props.ContainsKey("FormViews"))
            {
                 try 
                 {
                     var json = props["FormViews"].ToString();
                     if (!string.IsNullOrEmpty(json))
                     {
                         FormViews = JsonSerializer.Deserialize<List<FormView>>(json) ?? new List<FormView>();
                     }
                 }
                 catch (Exception ex) { System.Console.WriteLine("FormViews load error: " + ex.Message); }
            }
        }
        
        ShowFormDesigner = true;
    }

    /// <summary>
    /// Writes both working lists back as JSON strings under "FormFields" and "FormViews". With no
    /// selected node it only closes the designer. The diagram is not redrawn here.
    /// </summary>
    private void SaveFormDesigner()
    {
        if (SelectedNode != null)
        {
            if (!NodeProperties.ContainsKey(SelectedNode.Id))
            {
                NodeProperties[SelectedNode.Id] = new Dictionary<string, object>();
            }
            
            var json = JsonSerializer.Serialize(FormFields);
            NodeProperties[SelectedNode.Id]["FormFields"] = json;

            var jsonViews = JsonSerializer.Serialize(FormViews);
            NodeProperties[SelectedNode.Id]["FormViews"] = jsonViews;
        }
        ShowFormDesigner = false;
    }

    private void CloseFormDesigner()
    {
        ShowFormDesigner = false;
    }
    
    // --- GENERIC PROPERTY HELPERS ---

    private string GetNodeProperty(string nodeId, string propertyName)
    {
        // Missing node, missing key or a null value all give "".
        if (NodeProperties.ContainsKey(nodeId) && NodeProperties[nodeId].ContainsKey(propertyName))
        {
            return NodeProperties[nodeId][propertyName]?.ToString() ?? "";
        }
        return "";
    }

    /// <summary>
    /// Every call redraws the whole diagram, so Diagram must be set.
    /// </summary>
    private void SetNodeProperty(string nodeId, string propertyName, string value)
    {
        if (!NodeProperties.ContainsKey(nodeId))
        {
            NodeProperties[nodeId] = new Dictionary<string, object>();
        }
        NodeProperties[nodeId][propertyName] = value;
        RefreshDiagram();
    }

    private IReadOnlyCollection<string> GetSelectedEmails(string nodeId)
    {
        // Recipients are kept as one comma-separated string under the "To" property.
        var raw = GetNodeProperty(nodeId, "To");
        if (string.IsNullOrEmpty(raw)) return new List<string>();
        // Empty pieces are dropped but none are trimmed, e.g. "a,,b" gives a and b, while "a, b"
        // gives a space before b.
        return raw.Split(',', StringSplitOptions.RemoveEmptyEntries);
    }

    private void SetSelectedEmails(string nodeId, IReadOnlyCollection<string> values)
    {
        // Joins the selected recipients with plain commas, the format GetSelectedEmails splits.
        var joined = string.Join(",", values);
        SetNodeProperty(nodeId, "To", joined);
    }
    /// <summary>
    /// Merges the views of every Form node in the diagram, in node order; a node whose JSON fails
    /// to parse is skipped without a log, and duplicates across nodes are kept.
    /// </summary>
    private List<FormView> GetAllAvailableViews()
    {
        var list = new List<FormView>();
        var formNodes = Diagram!.Nodes.Where(n => NodeTypes.ContainsKey(n.Id) && NodeTypes[n.Id] == "Form").ToList();
        
        foreach (var node in formNodes)
        {
            if (NodeProperties.TryGetValue(node.Id, out var props) && props.ContainsKey("FormViews"))
            {
                try
                {
                    var json = props["FormViews"].ToString();
                    if (!string.IsNullOrEmpty(json))
                    {
                        var views = JsonSerializer.Deserialize<List<FormView>>(json);
                        if (views != null) list.AddRange(views);
                    }
                }
                catch {}
            }
        }
        return list;
    }

    /// <summary>
    /// Same merge as the views, but for form fields: one bad node is skipped silently and
    /// duplicates are kept.
    /// </summary>
    private List<FormField> GetAllAvailableFields()
    {
        var list = new List<FormField>();
        var formNodes = Diagram!.Nodes.Where(n => NodeTypes.ContainsKey(n.Id) && NodeTypes[n.Id] == "Form").ToList();
        
        foreach (var node in formNodes)
        {
            if (NodeProperties.TryGetValue(node.Id, out var props) && props.ContainsKey("FormFields"))
            {
                try
                {
                    var json = props["FormFields"].ToString();
                    if (!string.IsNullOrEmpty(json))
                    {
                        var fields = JsonSerializer.Deserialize<List<FormField>>(json);
                        if (fields != null) list.AddRange(fields);
                    }
                }
                catch {}
            }
        }
        return list;
    }
}
