/*
 * Lets a user build a workflow graph on a diagram canvas, load a stored definition into it and
 * send it back to the workflow API as JSON. It can be saved as a new definition, an update, a new
 * version or a template. Per-node, per-link and per-port settings live in side dictionaries keyed
 * by model Id rather than on the diagram models. LoadGraphFromJson fills these dictionaries from
 * GraphData, and CreateGraphDataFromDesigner reads them back when any save runs. The same
 * dictionary instances are handed to the properties panel, so its edits flow straight into the
 * next save. Most work needs _designer, which exists only after the designer component has
 * rendered and its reference has been captured.
 */
using Blazor.Diagrams.Core.Models;
using Blazor.Diagrams.Core.Geometry;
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
using FendaVio.UI.Components.Workflow;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;

namespace FendaVio.UI.Pages.Workflows;

/// <summary>
/// The route without an id opens an empty canvas whose Save creates a definition. The route with a
/// guid loads that definition and offers Save (update) and New Version.
/// </summary>
[Authorize]
[Route("/workflows/design")]
[Route("/workflows/design/{WorkflowId:guid}")]
public class WorkflowDesign : ComponentBase
{
    [Inject] IStringLocalizer<SharedResource> Loc { get; set; } = default!;
    [Inject] IDialogService DialogService { get; set; } = default!;
    [Inject] ISnackbar Snackbar { get; set; } = default!;
    [Inject] AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] NavigationManager Navigation { get; set; } = default!;
    /// <summary>
    /// The "identity" named client serves users, roles and permissions, and the "workflow" client
    /// serves definitions, versions and templates.
    /// </summary>
    [Inject] IHttpClientFactory ClientFactory { get; set; } = default!;
    
    // Toolbar properties
    string WorkflowName { get; set; } = "";
    /// <summary>
    /// Bound to the header description input and sent in every save payload, along with
    /// WorkflowName.
    /// </summary>
    string WorkflowDescription { get; set; } = "";
    
    /// <summary>
    /// Options for the template dialog: a small maximum width stretched to full width.
    /// </summary>
    DialogOptions DialogOptions = new()
    {
        MaxWidth = MaxWidth.Small,
        FullWidth = true
    };

    /// <summary>
    /// Filled from the route; its presence decides whether LoadWorkflow runs at startup and which
    /// save buttons the header renders.
    /// </summary>
    [Parameter] public Guid? WorkflowId { get; set; }
    /// <summary>
    /// Read from the "readonly" query string; it is passed to the designer and forces CanEdit to
    /// false regardless of role or permission.
    /// </summary>
    [SupplyParameterFromQuery(Name = "readonly")] public bool ReadOnly { get; set; }
    
    // Template Save
    private bool ShowTemplateModal = false;
    /// <summary>
    /// Bound to the template dialog fields; OpenTemplateModal overwrites the name each time the
    /// dialog opens.
    /// </summary>
    private string TemplateName = "";
    /// <summary>
    /// Defaults to "General", which is one of the four values offered by the category select.
    /// </summary>
    private string TemplateCategory = "General";
    private string TemplateDescription = "";

    /// <summary>
    /// Assigned by the component reference capture in BuildRenderTree, so it is null until the
    /// designer has rendered once; any Diagram access before that throws.
    /// </summary>
    private WorkflowDesigner _designer = default!;
    
    // Properties
    private NodeModel? SelectedNode;
    /// <summary>
    /// The selection handler keeps at most one of SelectedNode and SelectedLink non-null; both go
    /// to the properties panel.
    /// </summary>
    private LinkModel? SelectedLink;
    
    // Approver Mapping
    private Dictionary<string, string> NodeApprovers = new();
    /// <summary>
    /// Maps node Ids, and group Ids, to type strings such as "Timer" or "Group"; on save a node
    /// with no entry is written as type "Task".
    /// </summary>
    private Dictionary<string, string> NodeTypes = new();
    /// <summary>
    /// SLA minutes kept as text; on save the value is written as an int only when it parses.
    /// </summary>
    private Dictionary<string, string> NodeSlas = new();
    /// <summary>
    /// Timer durations as text; a missing or blank entry is saved as "1m".
    /// </summary>
    private Dictionary<string, string> NodeDurations = new();
    private Dictionary<string, string> SubWorkflowIds = new();
    /// <summary>
    /// Per-node HTTP settings. On save they are copied into the node's properties before
    /// NodeProperties, so any key present in both takes the generic value.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>> NodeHttpProperties = new();
    /// <summary>
    /// Generic per-node properties, including PreScript, PostScript and FormFields. On save they
    /// are merged last and override the typed dictionaries.
    /// </summary>
    private Dictionary<string, Dictionary<string, object>> NodeProperties = new();
    /// <summary>
    /// Keyed by link Id; a condition is also shown as the link's visible label when the link has no
    /// explicit label.
    /// </summary>
    private Dictionary<string, string> LinkConditions = new();
    private Dictionary<string, string> LinkLabels = new();
    /// <summary>
    /// Keyed by port Id; labels are written into each saved PortData and restored onto the rebuilt
    /// ports on load.
    /// </summary>
    private Dictionary<string, string> PortLabels = new();
    /// <summary>
    /// This list and the two after it stay null when their fetch fails; they are passed to the
    /// panel as they are.
    /// </summary>
    private List<FendaVio.Shared.Dtos.UserDto>? UserList;
    private List<FendaVio.Shared.Dtos.RoleDto>? RoleList;
    private List<FendaVio.Shared.Dtos.WorkflowDefinitionDto>? AvailableWorkflows;
    /// <summary>
    /// Replaced wholesale by the loaded graph's lists and written back unchanged in every saved
    /// GraphData.
    /// </summary>
    private List<VariableDefinition> Variables = new();
    private List<FormField> FormFields = new();
    private System.Security.Claims.ClaimsPrincipal? CurrentUser;
    /// <summary>
    /// Stays empty unless LoadPermissions succeeds, in which case only the Admin or SuperAdmin
    /// roles can grant editing.
    /// </summary>
    private HashSet<string> UserPermissions = new();
    /// <summary>
    /// Taken from the identity name and sent as the userEmail query value when loading permissions.
    /// </summary>
    private string CurrentUserEmail = "";
    
    /// <summary>
    /// Always false when ReadOnly is set. Otherwise it is true for the Admin or SuperAdmin role, or
    /// for either the Edit or the Create workflow permission. A null CurrentUser counts as holding
    /// neither role. It disables the save buttons, the toolbox and panel editing.
    /// </summary>
    private bool CanEdit => !ReadOnly && (
        (CurrentUser?.IsInRole("Admin") ?? false) || 
        (CurrentUser?.IsInRole("SuperAdmin") ?? false) || 
        UserPermissions.Contains("Permissions.Workflows.Edit") ||
        UserPermissions.Contains("Permissions.Workflows.Create"));


    /// <summary>
    /// Order matters: LoadPermissions needs the email set by GetCurrentUser. The definition is
    /// loaded last, so its name replaces the localized default. Fetch failures are only written to
    /// the console and leave the lists null.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        WorkflowName = Loc["WorkflowDesign_DefaultName"].ToString();
        await GetCurrentUser();
        await LoadPermissions();
        // Fetch Users and Groups for Approver Selection
        try
        {
            // Users and roles share one try block, so a failure fetching users skips the roles
            // request as well.
            var client = ClientFactory.CreateClient("identity");
            UserList = await client.GetFromJsonAsync<List<UserDto>>("/api/users");
            RoleList = await client.GetFromJsonAsync<List<RoleDto>>("/api/roles");
        }
        catch (Exception ex)
        {
             Console.WriteLine("Error fetching users/roles: " + ex.Message);
        }

        // Fetch Available Workflows for Sub-workflow
        try 
        {
            // Definitions offered as targets for Sub-workflow nodes.
            AvailableWorkflows = await ClientFactory.CreateClient("workflow").GetFromJsonAsync<List<WorkflowDefinitionDto>>("/api/workflow-definitions");
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error fetching workflows: " + ex.Message);
        }

        // Only the guid route loads existing data; the empty route keeps the default name and a
        // blank canvas.
        if (WorkflowId.HasValue)
        {
            await LoadWorkflow(WorkflowId.Value);
        }
    }

    /// <summary>
    /// Fetches one definition and applies its name, description and graph. A null response changes
    /// nothing. HTTP or JSON errors are logged and shown in a snackbar with their message.
    /// </summary>
    private async Task LoadWorkflow(Guid id)
    {
        try
        {
             var wfDef = await ClientFactory.CreateClient("workflow").GetFromJsonAsync<WorkflowDefinitionDto>($"/api/workflow-definitions/{id}");
             
             if (wfDef != null)
             {
                 WorkflowName = wfDef.Name;
                 // A null description becomes an empty string so the bound input never receives
                 // null.
                 WorkflowDescription = wfDef.Description ?? "";
                 LoadGraphFromJson(wfDef.DefinitionJson);
             }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error loading workflow: " + ex.Message);
            Snackbar.Add(string.Format(Loc["WorkflowDesign_Err_LoadFlow"].ToString(), ex.Message), Severity.Error);
        }
    }

    /// <summary>
    /// Rebuilds the canvas from serialized GraphData. Nodes come first, keeping their saved Ids so
    /// dictionary entries and link ends resolve. Links are attached to rebuilt ports, then groups
    /// are rebuilt from the node map. Side dictionaries are not cleared, so entries are added to or
    /// overwritten in what they already hold.
    /// </summary>
    private void LoadGraphFromJson(string json)
    {
        try
        {
            // A JSON null yields a null graph and returns with the canvas untouched; malformed
            // JSON throws and ends in the catch below.
            var graph = System.Text.Json.JsonSerializer.Deserialize<GraphData>(json);
            if (graph == null) return;

            // Existing nodes and links are removed before rebuilding, so loading replaces rather
            // than appends.
            _designer.Diagram.Nodes.Clear();
            _designer.Diagram.Links.Clear();

            // Reconstruct Nodes
            var nodeMap = new Dictionary<string, NodeModel>();
            // nodeMap lets links and groups find rebuilt nodes by their saved Id.
            foreach (var nodeData in graph.Nodes)
            {
                var pos = new Point(nodeData.X, nodeData.Y);
                // Reusing the saved Id keeps keys such as NodeApprovers[id] valid across a save
                // and reload.
                var node = new WorkflowNodeModel(nodeData.Id, pos, nodeData.Type)
                {
                    Title = nodeData.Title
                };
                
                nodeMap[nodeData.Id] = node;
                
                // Track type
                var typeStr = nodeData.Type;
                // Recorded before anything else so the panel and CreateGraphDataFromDesigner see
                // the saved type.
                NodeTypes[node.Id] = typeStr;
                
                // Restore Ports from data if available, or create default
                if (nodeData.Ports != null && nodeData.Ports.Any())
                {
                    foreach (var portData in nodeData.Ports)
                    {
                        // Any alignment other than "Left", "Right" or "Top", including an unknown
                        // string, becomes Bottom.
                        PortAlignment alignment = portData.Alignment == "Left" ? PortAlignment.Left : 
                                                  portData.Alignment == "Right" ? PortAlignment.Right : 
                                                  portData.Alignment == "Top" ? PortAlignment.Top : PortAlignment.Bottom;
                        // Ports are added in saved order. Links below find them by their position
                        // in this list, because the saved port Ids are not reused.
                        var port = node.AddPort(alignment);
                        
                        // A label is restored only when the saved port had both an Id and a
                        // non-empty label; it is keyed by the new port's Id.
                        if (!string.IsNullOrEmpty(portData.Id) && !string.IsNullOrEmpty(portData.Label))
                        {
                            PortLabels[port.Id] = portData.Label;
                        }
                    }
                }
                else
                {
                    // Fallback default ports
                    if (typeStr == "Start") node.AddPort(PortAlignment.Right);
                    else if (typeStr == "End") node.AddPort(PortAlignment.Left);
                    else if (typeStr != "Form")
                    {
                        // Without saved ports, Start gets one right port, End one left port, Form
                        // none, and every other type gets a left and a right port.
                        node.AddPort(PortAlignment.Left);
                        node.AddPort(PortAlignment.Right);
                    }
                }

                
                
                // Approver text is copied only when present, so a node without one keeps no entry.
                if (nodeData.Approver != null)
                {
                    NodeApprovers[node.Id] = nodeData.Approver;
                }

                // Properties go either into NodeProperties or, for the typed keys, into the typed
                // dictionaries, so each value has a single owner.
                if (nodeData.Properties != null)
                {
                    // Store generic properties
                    if (!NodeProperties.ContainsKey(node.Id))
                        NodeProperties[node.Id] = new Dictionary<string, object>();
                    
                    foreach (var kvp in nodeData.Properties)
                    {
                        // For example, a Timer's Duration goes only to NodeDurations, while a
                        // Condition node, which has no typed keys, keeps all its properties here.
                        if (IsTypedProperty(typeStr, kvp.Key)) continue; // held by the typed dictionaries below
                        NodeProperties[node.Id][kvp.Key] = kvp.Value;
                    }

                    // A null or blank saved duration becomes "1m", matching the default used for
                    // new Timer nodes.
                    if (typeStr == "Timer" && nodeData.Properties.ContainsKey("Duration"))
                    {
                        var duration = nodeData.Properties["Duration"]?.ToString();
                        NodeDurations[node.Id] = string.IsNullOrWhiteSpace(duration) ? "1m" : duration;
                    }
                    
                    if (typeStr == "User Task" || typeStr == "Approval")
                    {
                        if (nodeData.Properties.ContainsKey("SlaMinutes"))
                        {
                            // Kept as text for editing; CreateGraphDataFromDesigner turns it back
                            // into an int.
                            NodeSlas[node.Id] = nodeData.Properties["SlaMinutes"].ToString() ?? "";
                        }
                    }
                    
                    if (typeStr == "Sub-workflow" && nodeData.Properties.ContainsKey("WorkflowId"))
                    {
                        // The referenced definition Id is kept as text.
                        SubWorkflowIds[node.Id] = nodeData.Properties["WorkflowId"].ToString() ?? "";
                    }
                    
                    if (typeStr == "HTTP Request") 
                    {
                        if (!NodeHttpProperties.ContainsKey(node.Id))
                            NodeHttpProperties[node.Id] = new Dictionary<string, string>();
                            
                        foreach (var prop in nodeData.Properties)
                        {
                            // Every key is copied here, not only the five typed ones. When saving,
                            // NodeProperties is applied after these, so generic values win for
                            // shared keys.
                            NodeHttpProperties[node.Id][prop.Key] = prop.Value.ToString() ?? "";
                        }
                    }
                    
                    if (typeStr == "Form" && nodeData.Properties.ContainsKey("FormFields"))
                    {
                        if (!NodeProperties.ContainsKey(node.Id))
                            NodeProperties[node.Id] = new Dictionary<string, object>();
                            
                        // Form nodes keep their field list under the "FormFields" key of
                        // NodeProperties.
                        NodeProperties[node.Id]["FormFields"] = nodeData.Properties["FormFields"];
                    }
                }
                
                // Restore PreScript / PostScript from GraphData
                if (!string.IsNullOrEmpty(nodeData.PreScript))
                {
                    // Saves write PreScript both inside Properties and as its own field. The
                    // generic loop has already stored it, and this non-empty field value replaces
                    // it.
                    if (!NodeProperties.ContainsKey(node.Id))
                        NodeProperties[node.Id] = new Dictionary<string, object>();
                    NodeProperties[node.Id]["PreScript"] = nodeData.PreScript;
                }

                if (!string.IsNullOrEmpty(nodeData.PostScript))
                {
                    if (!NodeProperties.ContainsKey(node.Id))
                        NodeProperties[node.Id] = new Dictionary<string, object>();
                    NodeProperties[node.Id]["PostScript"] = nodeData.PostScript;
                }

                // The node is added only after its ports and side data are set, so the panel never
                // sees a half-built node.
                _designer.Diagram.Nodes.Add(node);
            }

            // Reconstruct Links
            foreach (var linkData in graph.Links)
            {
                // Links whose source or target Id did not come back as a node are dropped.
                if (nodeMap.ContainsKey(linkData.SourceId) && nodeMap.ContainsKey(linkData.TargetId))
                {
                    var sourceNode = nodeMap[linkData.SourceId];
                    var targetNode = nodeMap[linkData.TargetId];

                    PortModel? sourcePort = null;
                    PortModel? targetPort = null;

                    // Try to match ports by saved IDs first
                    var sourceNodeData = graph.Nodes.FirstOrDefault(n => n.Id == linkData.SourceId);
                    var targetNodeData = graph.Nodes.FirstOrDefault(n => n.Id == linkData.TargetId);

                    // Example: saved ports are [left, right "Yes", right "No"] and SourcePortId is
                    // the Id of the "No" port. That gives index 2, which picks the third rebuilt
                    // port. The bounds check covers a node that was rebuilt with fewer ports.
                    if (!string.IsNullOrEmpty(linkData.SourcePortId) && sourceNodeData?.Ports != null)
                    {
                        int portIndex = sourceNodeData.Ports.FindIndex(p => p.Id == linkData.SourcePortId);
                        if (portIndex >= 0 && portIndex < sourceNode.Ports.Count)
                            sourcePort = sourceNode.Ports[portIndex];
                    }
                    if (!string.IsNullOrEmpty(linkData.TargetPortId) && targetNodeData?.Ports != null)
                    {
                        int portIndex = targetNodeData.Ports.FindIndex(p => p.Id == linkData.TargetPortId);
                        if (portIndex >= 0 && portIndex < targetNode.Ports.Count)
                            targetPort = targetNode.Ports[portIndex];
                    }

                    // Fallback: use default mapping (Right → Left)
                    if (sourcePort == null)
                        sourcePort = sourceNode.Ports.FirstOrDefault(p => p.Alignment == PortAlignment.Right) ?? sourceNode.Ports.FirstOrDefault();
                    // As with the source, the target falls back to the first left port, then to
                    // any port. A node with no ports leaves it null and the link is dropped.
                    if (targetPort == null)
                        targetPort = targetNode.Ports.FirstOrDefault(p => p.Alignment == PortAlignment.Left) ?? targetNode.Ports.FirstOrDefault();

                    if (sourcePort != null && targetPort != null)
                    {
                        var link = new LinkModel(sourcePort, targetPort);
                        link.TargetMarker = LinkMarker.Arrow;
                        // A condition becomes the visible label only when there is no explicit
                        // label; otherwise only the label text is shown.
                        if (!string.IsNullOrEmpty(linkData.Condition))
                        {
                            LinkConditions[link.Id] = linkData.Condition;
                            if (string.IsNullOrEmpty(linkData.Label)) // Only add if no explicit label exists
                                link.AddLabel(linkData.Condition);
                        }
                        if (!string.IsNullOrEmpty(linkData.Label))
                        {
                            LinkLabels[link.Id] = linkData.Label;
                            link.AddLabel(linkData.Label);
                        }
                        
                        // Restore Link Color
                        if (!string.IsNullOrEmpty(linkData.Color))
                        {
                            // The saved color overrides the library default.
                            link.Color = linkData.Color;
                        }

                        _designer.Diagram.Links.Add(link);
                    }
                }
            }

            // Reconstruct Groups
            if (graph.Groups != null)
            {
                // Child Ids without a rebuilt node are skipped, and a group left with no children
                // is not created. Saved position and size are not used; the group is built from
                // its children only.
                foreach (var groupData in graph.Groups)
                {
                    var childNodes = groupData.ChildNodeIds
                        .Where(id => nodeMap.ContainsKey(id))
                        .Select(id => nodeMap[id])
                        .ToList();
                    
                    if (childNodes.Any())
                    {
                        // A null saved color falls back to the fixed default shown here.
                        var group = new WorkflowGroupModel(childNodes) { GroupTitle = groupData.Title, GroupColor = groupData.Color ?? "#6366f1" };
                        _designer.Diagram.Groups.Add(group);
                        NodeTypes[group.Id] = "Group";
                    }
                }
            }

            // Reconstruct Variables & FormFields
            if (graph.Variables != null)
            {
                // A null list in the JSON keeps the current list rather than clearing it.
                Variables = graph.Variables;
            }
            if (graph.FormFields != null)
            {
                FormFields = graph.FormFields;
            }
            
            // One refresh after all models are in place redraws the canvas.
            _designer.Diagram.Refresh();
        }
        catch (Exception ex) 
        { 
            // The full exception goes to the console and the user gets a generic message. Models
            // added before the failure stay on the canvas.
            Console.WriteLine($"Graph Load Error: {ex}");
            Snackbar.Add(Loc["WorkflowDesign_Err_GraphProcess"], Severity.Error);
        }
    }


    // Keys that the typed dictionaries (NodeDurations, NodeSlas, SubWorkflowIds, NodeHttpProperties) edit; saving
    // writes NodeProperties over them, so a copy kept there would bring the loaded value back.
    private static bool IsTypedProperty(string type, string key) => type switch
    {
        "Timer" => key == "Duration",
        "User Task" or "Approval" => key == "SlaMinutes",
        "Sub-workflow" => key == "WorkflowId",
        "HTTP Request" => key is "Url" or "Method" or "Timeout" or "ContentType" or "Body",
        _ => false
    };

    /// <summary>
    /// Identity.Name is treated as the user's email; it is an empty string when there is no name.
    /// </summary>
    private async Task GetCurrentUser()
    {
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        CurrentUser = authState.User;
        CurrentUserEmail = authState.User?.Identity?.Name ?? "";
    }

    /// <summary>
    /// Must run after GetCurrentUser because it uses CurrentUserEmail. The email is URL-escaped
    /// before it is appended. Any failure keeps the current permission set.
    /// </summary>
    private async Task LoadPermissions()
    {
        try
        {
            var perms = await ClientFactory.CreateClient("identity").GetFromJsonAsync<List<string>>("/api/permissions/my?userEmail=" + Uri.EscapeDataString(CurrentUserEmail));
            if (perms != null) UserPermissions = new HashSet<string>(perms);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Permission load error: " + ex.Message);
        }
    }
    
    /// <summary>
    /// The handler is attached only on the first render, when _designer first exists; attaching it
    /// again on each render would stack duplicate handlers.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {
            // Subscribe to selection events
            _designer.Diagram.SelectionChanged += (item) =>
            {
                // The event fires for both selecting and deselecting, so the Selected flag tells
                // the two apart.
                if (item is NodeModel selectedNode && selectedNode.Selected)
                {
                    SelectedNode = selectedNode;
                    SelectedLink = null;
                }
                else if (item is LinkModel selectedLink && selectedLink.Selected)
                {
                    SelectedLink = selectedLink;
                    SelectedNode = null;
                }
                else
                {
                    // Check if anything is selected in diagram, if not clear
                    if (!_designer.Diagram.GetSelectedModels().Any())
                    {
                        // A deselect that leaves another model selected keeps the current
                        // SelectedNode or SelectedLink; both are cleared only when nothing at all
                        // is selected.
                        SelectedNode = null;
                        SelectedLink = null;
                    }
                }
                
                // The event comes from the diagram, not from a Blazor event handler, so
                // InvokeAsync runs StateHasChanged on the component's dispatcher.
                InvokeAsync(StateHasChanged);
            };
        }
    }

    private void RefreshDiagram()
    {
        _designer.Diagram.Refresh();
    }

    /// <summary>
    /// Creates a node of the given type from the toolbox, or for "Group" wraps the current
    /// selection. Ports, port labels and default properties depend on the type.
    /// </summary>
    private void AddNode(string type)
    {
        if (type == "Group")
        {
            var selected = _designer.Diagram.GetSelectedModels().OfType<NodeModel>().ToList();
            // Grouping needs at least two selected nodes; with fewer it warns and changes nothing.
            if (selected.Count < 2)
            {
                Snackbar.Add(Loc["WorkflowDesign_Warn_Group"], Severity.Warning);
                return;
            }
            
            var group = new WorkflowGroupModel(selected);
            group.GroupTitle = Loc["WorkflowDesign_DefaultGroupTitle"].ToString();
            _designer.Diagram.Groups.Add(group);
            // Groups are tracked in NodeTypes too, under their own Id.
            NodeTypes[group.Id] = "Group";
            
            _designer.Diagram.Refresh();
            return;
        }

        // Each new node is offset by the current node count. With 0 nodes it lands at (100,100);
        // with 3 nodes it lands at (250,160).
        int x = 100 + (_designer.Diagram.Nodes.Count * 50);
        int y = 100 + (_designer.Diagram.Nodes.Count * 20);
        var node = new WorkflowNodeModel(new Point(x, y), type);
        // Known types get a fixed display title; unknown types use the type string itself.
        node.Title = type switch {
             "Start" => "Başlangıç",
             "Approval" => "Onay Adımı",
             "User Task" => "Kullanıcı Görevi",
             "Form" => "Form Girişi",
             "Timer" => "Zamanlayıcı",
             "HTTP Request" => "HTTP İsteği",
             "Sub-workflow" => "Alt Akış",
             "Condition" => "Koşul",
             "End" => "Bitiş",
             "AiTask" => "Yapay Zeka (AI)",
             "Webhook" => "Olay Bekle",
             "Terminate" => "Sonlandır",
             _ => type
        };

        // Add Ports based on Node Type
        if (type == "Start") {
            // Start nodes ONLY give out data - no input port
            node.AddPort(PortAlignment.Right);
            NodeTypes[node.Id] = "Start"; // Explicitly track type
        }
        else if (type == "Form") {
            // No default ports needed
            NodeTypes[node.Id] = "Form";
        }
        else if (type == "Condition") {
            node.AddPort(PortAlignment.Left);
            // The two right ports are outputs labelled with the localized yes and no texts; the
            // labels travel with the ports into saved PortData.
            var p1 = node.AddPort(PortAlignment.Right); PortLabels[p1.Id] = Loc["Common_Yes"].ToString();
            var p2 = node.AddPort(PortAlignment.Right); PortLabels[p2.Id] = Loc["Common_No"].ToString();
            NodeTypes[node.Id] = "Condition";
        }
        else if (type == "End" || type == "Terminate") {
            node.AddPort(PortAlignment.Left); // End node only receives
            NodeTypes[node.Id] = type;
        }
        else if (type == "Approval") {
            node.AddPort(PortAlignment.Left);
            // Approval outputs get fixed label texts, kept in PortLabels like the Condition
            // labels.
            var p1 = node.AddPort(PortAlignment.Right); PortLabels[p1.Id] = "Onay";
            var p2 = node.AddPort(PortAlignment.Right); PortLabels[p2.Id] = "Red";
            NodeTypes[node.Id] = "Approval";
        }
        else if (type == "AiTask") {
            node.AddPort(PortAlignment.Left);
            node.AddPort(PortAlignment.Right);
            NodeTypes[node.Id] = "AiTask";
        }
        else if (type == "Webhook") {
            node.AddPort(PortAlignment.Left);
            node.AddPort(PortAlignment.Right);
            NodeTypes[node.Id] = "Webhook";
        }
        else {
            // Any other type gets one input port on the left and one output port on the right.
            node.AddPort(PortAlignment.Left);
            node.AddPort(PortAlignment.Right);
            NodeTypes[node.Id] = type; // Generic
        }

        // Initialize Default Properties
        if (type.Equals("Timer", StringComparison.OrdinalIgnoreCase)) 
        {
            // The comparison ignores case, while the type switches above use exact strings.
            NodeDurations[node.Id] = "1m"; // Default
        }
        
        _designer.Diagram.Nodes.Add(node);
        NodeTypes[node.Id] = type;
        // Redraws the canvas so the new node and its ports appear.
        _designer.Diagram.Refresh();
    }

    /// <summary>
    /// Posts a new definition built from the current canvas. On success the response body is read
    /// as the new Guid and the page navigates to its design route. Non-success responses show the
    /// server's body text.
    /// </summary>
    private async Task SaveWorkflow()
    {
        // Convert Diagram to GraphData DTO
        var graphData = CreateGraphDataFromDesigner();
        var json = System.Text.Json.JsonSerializer.Serialize(graphData);

        // Save to Database
        var payload = new CreateWorkflowDefinitionRequest
        {
            Name = WorkflowName,
            Description = WorkflowDescription,
            DefinitionJson = json
        };

        try 
        {
            var response = await ClientFactory.CreateClient("workflow").PostAsJsonAsync("/api/workflow-definitions", payload);
             if (response.IsSuccessStatusCode)
             {
                 var newId = await response.Content.ReadFromJsonAsync<Guid>();
                 Snackbar.Add(Loc["WorkflowDesign_CreateSuccess"], Severity.Success);
                 // Redirect to Design mode for this new ID so "Update" works
                 Navigation.NavigateTo($"/workflows/design/{newId}", forceLoad: false);
             }
             else
             {
                 Snackbar.Add(string.Format(Loc["WorkflowDesign_Err_Save"].ToString(), await response.Content.ReadAsStringAsync()), Severity.Error);
             }
        }
        catch(Exception ex) { Console.WriteLine(ex.Message); Snackbar.Add(string.Format(Loc["WorkflowDesign_Err_Save"].ToString(), ex.Message), Severity.Error); }
    }

    /// <summary>
    /// Sends the current canvas to the loaded definition with PUT. Some server refusals are offered
    /// as a new version instead. It does nothing on the create route, where WorkflowId is null.
    /// </summary>
    private async Task UpdateWorkflow()
    {
        if (WorkflowId == null) return;

        var graphData = CreateGraphDataFromDesigner();
        var json = System.Text.Json.JsonSerializer.Serialize(graphData);

        var payload = new CreateWorkflowDefinitionRequest
        {
            Name = WorkflowName,
            Description = WorkflowDescription,
            DefinitionJson = json
        };

        try 
        {
            var response = await ClientFactory.CreateClient("workflow").PutAsJsonAsync($"/api/workflow-definitions/{WorkflowId}", payload);
            if (response.IsSuccessStatusCode)
            {
                Snackbar.Add(Loc["WorkflowDesign_UpdateSuccess"], Severity.Success);
            }
            else
            {
                var error = await response.Content.ReadAsStringAsync();
                // The error body is checked for two fixed substrings that mark a definition the
                // server will not update. Only those errors lead to the new-version prompt; all
                // others are shown as they are.
                if (error.Contains("güncellenemez") || error.Contains("kullanıldığı"))
                {
                     var confirm = await DialogService.ShowMessageBoxAsync(
                            Loc["WorkflowDesign_ChangeTitle"].ToString(), 
                            Loc["WorkflowDesign_Warn_CannotUpdate"].ToString(),
                            yesText: Loc["Btn_SaveNewVersion"].ToString(), cancelText: Loc["Btn_Cancel"].ToString());
                     
                     // ShowMessageBoxAsync returns a nullable bool, which is null when the box is
                     // dismissed; only an explicit yes saves a new version.
                     if (confirm == true)
                     {
                         await SaveAsNewVersion();
                     }
                }
                else
                {
                    Snackbar.Add(string.Format(Loc["WorkflowDesign_Err_Update"].ToString(), error), Severity.Error);
                }
            }
        }
        catch(Exception ex) { Snackbar.Add(string.Format(Loc["Common_UnexpectedError"].ToString(), ex.Message), Severity.Error); }
    }

    /// <summary>
    /// Posts the current canvas as a new version under the loaded definition. The response body is
    /// read as the new version's Guid, and the page navigates to it.
    /// </summary>
    private async Task SaveAsNewVersion()
    {
        if (WorkflowId == null) return;

        var graphData = CreateGraphDataFromDesigner();
        var json = System.Text.Json.JsonSerializer.Serialize(graphData);
        
        var payload = new CreateWorkflowDefinitionRequest
        {
            Name = WorkflowName,
            Description = WorkflowDescription,
            DefinitionJson = json
        };
        
        try 
        {
            var response = await ClientFactory.CreateClient("workflow").PostAsJsonAsync($"/api/workflow-definitions/{WorkflowId}/versions", payload);
            if (response.IsSuccessStatusCode)
            {
                var newId = await response.Content.ReadFromJsonAsync<Guid>();
                Snackbar.Add(Loc["WorkflowDesign_NewVersionSuccess"], Severity.Success);
                Navigation.NavigateTo($"/workflows/design/{newId}", forceLoad: false);
            }
            else
            {
                // A failure here shows a fixed message without the server's response text.
                Snackbar.Add(Loc["WorkflowDesign_Err_NewVersion"], Severity.Error);
            }
        }
        catch(Exception ex) { Snackbar.Add(string.Format(Loc["Common_UnexpectedError"].ToString(), ex.Message), Severity.Error); }
    }

    /// <summary>
    /// The localized pattern receives WorkflowName as its argument, so the default template name
    /// follows the current workflow name.
    /// </summary>
    private void OpenTemplateModal()
    {
        TemplateName = string.Format(Loc["WorkflowDesign_DefaultTemplateName"].ToString(), WorkflowName);
        ShowTemplateModal = true;
    }

    private void CloseTemplateModal()
    {
        ShowTemplateModal = false;
    }

    /// <summary>
    /// Publishes the current canvas as a template marked public. A blank name is rejected before
    /// any request. The dialog closes only on success and stays open with its values after an
    /// error.
    /// </summary>
    private async Task SaveAsTemplate()
    {
        if (string.IsNullOrWhiteSpace(TemplateName))
        {
             Snackbar.Add(Loc["WorkflowDesign_Warn_TemplateNameEmpty"], Severity.Warning);
             return;
        }
        
        var graphData = CreateGraphDataFromDesigner();
        var json = System.Text.Json.JsonSerializer.Serialize(graphData);
        
        var templateDto = new WorkflowTemplateDto
        {
            Name = TemplateName,
            Description = TemplateDescription,
            Category = TemplateCategory,
            DefinitionJson = json,
            IsPublic = true // Default to public
        };
        
        try
        {
            var response = await ClientFactory.CreateClient("workflow").PostAsJsonAsync("/api/templates", templateDto);
            if (response.IsSuccessStatusCode)
            {
                Snackbar.Add(Loc["WorkflowDesign_TemplateCreateSuccess"], Severity.Success);
                CloseTemplateModal();
            }
            else
            {
                 var error = await response.Content.ReadAsStringAsync();
                 Console.WriteLine("Template Save Error: " + error);
                 Snackbar.Add(string.Format(Loc["WorkflowDesign_Err_CreateTemplate"].ToString(), error), Severity.Error);
            }
        }
        catch (Exception ex)
        {
             Console.WriteLine($"Template Save Exception: {ex}");
             Snackbar.Add(string.Format(Loc["Common_UnexpectedError"].ToString(), ex.Message), Severity.Error);
        }
    }

    /// <summary>
    /// Turns the canvas and side dictionaries into GraphData. For each node, typed values go in
    /// first and NodeProperties is merged over them. Example: a Timer with NodeDurations "5m" and
    /// no generic entries gives Properties {"Duration":"5m"}. With neither entry it gives
    /// {"Duration":"1m"}.
    /// </summary>
    private GraphData CreateGraphDataFromDesigner()
    {
        var nodes = _designer.Diagram.Nodes.Select(n => 
        {
             // Missing types are saved as "Task", and LoadGraphFromJson then gives such a node the
             // default left and right ports.
             var type = NodeTypes.ContainsKey(n.Id) ? NodeTypes[n.Id] : "Task";
             
             // Collect Generic Properties
             Dictionary<string, object>? props = null;
             
             // Inject Specific Properties
             if (type.Equals("Timer", StringComparison.OrdinalIgnoreCase)) 
             {
                 // Every Timer always gets a Duration, so its Properties is never null.
                 string duration = "1m";
                 if (NodeDurations.TryGetValue(n.Id, out var d) && !string.IsNullOrWhiteSpace(d)) duration = d;
                 props = new Dictionary<string, object> { { "Duration", duration } };
             }
             
             if (type.Equals("User Task", StringComparison.OrdinalIgnoreCase) || type.Equals("Approval", StringComparison.OrdinalIgnoreCase)) {
                if (NodeSlas.ContainsKey(n.Id)) {
                    if (props == null) props = new();
                    // A value that does not parse, such as "abc", is left out. The node can then
                    // save an empty Properties dictionary rather than null.
                    if (int.TryParse(NodeSlas[n.Id], out int sla)) props["SlaMinutes"] = sla;
                }
             }

             if (type.Equals("Sub-workflow", StringComparison.OrdinalIgnoreCase)) {
                 if (SubWorkflowIds.ContainsKey(n.Id)) {
                     if(props == null) props = new();
                     // Saved as the text held in SubWorkflowIds, without checking it against
                     // AvailableWorkflows.
                     props["WorkflowId"] = SubWorkflowIds[n.Id];
                 }
             }
             
             if (type.Equals("HTTP Request", StringComparison.OrdinalIgnoreCase)) {
                 // Retrieve HTTP properties
                 if (NodeHttpProperties.ContainsKey(n.Id)) {
                     if (props == null) props = new();
                     // All stored HTTP keys are copied; later generic entries may replace them.
                     foreach (var kvp in NodeHttpProperties[n.Id]) {
                         props[kvp.Key] = kvp.Value;
                     }
                 }
             }

             // Inject Generic Properties (Overrides specific if duplicates, or fills if missing)
             if (NodeProperties.ContainsKey(n.Id)) 
             {
                 if (props == null) props = new();
                 // Applied last, so a key present both here and in a typed dictionary takes this
                 // value.
                 foreach (var kvp in NodeProperties[n.Id])
                 {
                     props[kvp.Key] = kvp.Value;
                 }
             }

             // Extract Scripts
             string? preScript = null;
             string? postScript = null;
             if (props != null)
             {
                 // The scripts are read from the merged dictionary and also stay inside it, so
                 // they are saved both in Properties and as separate fields.
                 if (props.ContainsKey("PreScript")) preScript = props["PreScript"]?.ToString();
                 if (props.ContainsKey("PostScript")) postScript = props["PostScript"]?.ToString();
             }

             // Collect Port Data
             var ports = new List<PortData>();
             // Ports are written in the node's port order, which LoadGraphFromJson relies on to
             // map saved port Ids to rebuilt ports by index.
             foreach (var p in n.Ports)
             {
                 ports.Add(new PortData 
                 { 
                     Id = p.Id, 
                     Alignment = p.Alignment.ToString(),
                     Label = PortLabels.ContainsKey(p.Id) ? PortLabels[p.Id] : ""
                 });
             }

             // Position is taken straight from the model, so a node dragged on the canvas saves
             // its current place.
             return new NodeData
             {
                 Id = n.Id,
                 Title = n.Title ?? "",
                 Approver = NodeApprovers.ContainsKey(n.Id) ? NodeApprovers[n.Id] : null,
                 Type = type,
                 X = n.Position.X,
                 Y = n.Position.Y,
                 Properties = props,
                 PreScript = preScript,
                 PostScript = postScript,
                 Ports = ports
             };
        }).ToList();

        var links = new List<LinkData>();
        // Each link is reduced to node Ids plus optional port Ids, with its condition, label and
        // color.
        foreach (var link in _designer.Diagram.Links)
        {
            string? sourceId = null;
            string? targetId = null;
            string? sourcePortId = null;
            string? targetPortId = null;

            // For non-port-based anchors (like ShapeIntersectionAnchor),
            // link.Source.Model IS the NodeModel itself.
            if (link.Source.Model is PortModel sp)
            {
                // For a port anchor, the node Id comes from the port's parent and the port Id is
                // kept for exact reattachment on load.
                sourceId = sp.Parent.Id;
                sourcePortId = sp.Id;
            }
            else if (link.Source.Model is NodeModel snm) 
            {
                // For a node anchor no port Id is stored, so loading picks a default port for that
                // end.
                sourceId = snm.Id;
            }
            if (link.Target.Model is PortModel tp)
            {
                targetId = tp.Parent.Id;
                targetPortId = tp.Id;
            }
            else if (link.Target.Model is NodeModel tnm) 
            {
                targetId = tnm.Id;
            }
            
            // Links without a resolvable source or target are not saved.
            if (!string.IsNullOrEmpty(sourceId) && !string.IsNullOrEmpty(targetId))
            {
                // Only LinkModel carries a color here; other link types save null.
                string? color = (link as LinkModel)?.Color;
                links.Add(new LinkData
                {
                    SourceId = sourceId,
                    TargetId = targetId,
                    SourcePortId = sourcePortId,
                    TargetPortId = targetPortId,
                    Condition = LinkConditions.ContainsKey(link.Id) ? LinkConditions[link.Id] : null,
                    Color = color,
                    Label = LinkLabels.ContainsKey(link.Id) ? LinkLabels[link.Id] : null
                });
            }
        }
        
        // Only WorkflowGroupModel groups are saved. A group without a size is written as 200 by
        // 150.
        var groups = _designer.Diagram.Groups.OfType<WorkflowGroupModel>().Select(g => new GroupData
        {
            Id = g.Id,
            Title = g.GroupTitle,
            Color = g.GroupColor,
            ChildNodeIds = g.Children.Select(c => c.Id).ToList(),
            X = g.Position.X,
            Y = g.Position.Y,
            Width = g.Size?.Width ?? 200,
            Height = g.Size?.Height ?? 150,
        }).ToList();
        
        // Variables and FormFields are written exactly as they were loaded or created.
        return new GraphData { Nodes = nodes, Links = links, Groups = groups, FormFields = FormFields, Variables = Variables };
    }

    /// <summary>
    /// Builds the page by hand with RenderTreeBuilder. Each call site has its own fixed sequence
    /// number so the renderer can match elements between renders; new call sites need numbers that
    /// are not already used.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        const string toolbarButtonClass = "px-4 py-1.5 rounded-lg bg-surface-container-high/40 text-on-surface font-bold text-xs hover:bg-surface-bright transition-all border border-outline-variant/20";
        const string canvasButtonClass = "w-10 h-10 rounded-full bg-surface-container-lowest/60 backdrop-blur-md border border-outline-variant/10 flex items-center justify-center text-on-surface-variant hover:text-primary-container hover:bg-surface-bright transition-all shadow-lg";

        // Sets the browser tab title from a localized string.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, Loc["Page_WorkflowDesign_Title"].ToString())));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        // The full-height layout offsets the page padding so the designer fills the content area.
        builder.AddAttribute(4, "class", "flex flex-col h-[calc(100vh-80px)] -m-6 overflow-hidden bg-surface rounded-tl-3xl border-l border-t border-outline-variant/10");

        // Header
        builder.OpenElement(5, "header");
        builder.AddAttribute(6, "class", "flex items-center justify-between px-8 h-16 border-b border-outline-variant/10 bg-surface-container-lowest/50 backdrop-blur-xl z-30");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "flex items-center gap-6");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "flex flex-col");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "flex items-center gap-3");
        // The name input binds both ways: value shows WorkflowName, and the onchange binder writes
        // it back when the input loses focus.
        builder.OpenElement(13, "input");
        builder.AddAttribute(14, "class", "bg-transparent border-none text-xl font-headline font-black tracking-tighter text-primary-container focus:ring-0 p-0 w-auto min-w-[200px]");
        builder.AddAttribute(15, "placeholder", Loc["WorkflowDesign_Placeholder_Name"].ToString());
        builder.AddAttribute(16, "value", BindConverter.FormatValue(WorkflowName));
        builder.AddAttribute(17, "onchange", EventCallback.Factory.CreateBinder(this, value => WorkflowName = value!, WorkflowName));
        // Tells the renderer that the browser itself changes this value attribute, so it will not
        // reset the field while the user types.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        // A fixed badge in markup, not taken from the loaded definition.
        builder.AddMarkupContent(18, "<span class=\"px-2 py-0.5 rounded bg-primary-container/10 text-primary-container text-[10px] font-bold uppercase tracking-widest border border-primary-container/20\">v1.2.0</span>");
        builder.CloseElement();
        builder.OpenElement(19, "input");
        builder.AddAttribute(20, "class", "bg-transparent border-none text-xs text-on-surface-variant font-medium focus:ring-0 p-0");
        builder.AddAttribute(21, "placeholder", Loc["WorkflowDesign_Placeholder_Desc"].ToString());
        builder.AddAttribute(22, "value", BindConverter.FormatValue(WorkflowDescription));
        builder.AddAttribute(23, "onchange", EventCallback.Factory.CreateBinder(this, value => WorkflowDescription = value!, WorkflowDescription));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "flex items-center gap-4");
        builder.AddMarkupContent(26, "<button class=\"p-2 rounded-full text-on-surface-variant hover:text-primary-container hover:bg-surface-bright/20 transition-all\"><span class=\"material-symbols-outlined text-[20px]\">play_arrow</span></button>");
        builder.AddMarkupContent(27, "<button class=\"p-2 rounded-full text-on-surface-variant hover:text-primary-container hover:bg-surface-bright/20 transition-all\"><span class=\"material-symbols-outlined text-[20px]\">settings</span></button><div class=\"h-6 w-px bg-outline-variant/30 mx-2\"></div>");
        // In update mode Save calls UpdateWorkflow and New Version is also offered; in create mode
        // a single Save calls SaveWorkflow.
        if (WorkflowId.HasValue)
        {
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UpdateWorkflow));
            builder.AddAttribute(30, "disabled", !CanEdit);
            builder.AddAttribute(31, "class", toolbarButtonClass);
            builder.AddContent(32, Loc["Btn_Save"].ToString());
            builder.CloseElement();
            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsNewVersion));
            builder.AddAttribute(35, "disabled", !CanEdit);
            builder.AddAttribute(36, "class", toolbarButtonClass);
            builder.AddContent(37, Loc["Btn_NewVersion"].ToString());
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(38, "button");
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveWorkflow));
            builder.AddAttribute(40, "disabled", !CanEdit);
            builder.AddAttribute(41, "class", toolbarButtonClass);
            builder.AddContent(42, Loc["Btn_Save"].ToString());
            builder.CloseElement();
        }
        builder.OpenElement(43, "button");
        builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenTemplateModal));
        builder.AddAttribute(45, "disabled", !CanEdit);
        // Publish opens the template dialog rather than saving the definition.
        builder.AddAttribute(46, "class", "px-5 py-1.5 rounded-lg bg-primary-container text-on-primary-container font-bold text-xs hover:shadow-[0_0_20px_rgba(209,239,100,0.3)] transition-all");
        builder.AddContent(47, Loc["Btn_Publish"].ToString());
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Body
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "flex flex-1 overflow-hidden");

        // Toolbox
        builder.OpenElement(50, "aside");
        builder.AddAttribute(51, "class", "w-20 border-r border-outline-variant/10 bg-surface-container-lowest/30 backdrop-blur-md flex flex-col py-6 z-20");
        builder.OpenComponent<WorkflowToolbox>(52);
        // The toolbox reports the chosen type string, and AddNode creates the node; Disabled
        // follows CanEdit.
        builder.AddComponentParameter(53, "OnNodeAdded", EventCallback.Factory.Create<string>(this, AddNode));
        builder.AddComponentParameter(54, "Disabled", !CanEdit);
        builder.CloseComponent();
        builder.CloseElement();

        // Canvas
        builder.OpenElement(55, "main");
        builder.AddAttribute(56, "class", "flex-1 relative bg-surface overflow-hidden kinetic-grid");
        builder.OpenComponent<WorkflowDesigner>(57);
        // ReadOnly is passed on so the canvas itself also blocks editing.
        builder.AddComponentParameter(155, "ReadOnly", ReadOnly);
        // The captured reference is what every Diagram access in this page uses.
        builder.AddComponentReferenceCapture(58, reference => _designer = (WorkflowDesigner)reference);
        builder.CloseComponent();

        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "absolute bottom-6 left-6 flex gap-2 z-10");
        builder.OpenElement(61, "button");
        // The lambdas read _designer when clicked, by which time the reference has been captured.
        builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _designer.ZoomIn()));
        builder.AddAttribute(63, "title", Loc["Btn_ZoomIn"].ToString());
        builder.AddAttribute(64, "class", canvasButtonClass);
        builder.AddMarkupContent(65, "<span class=\"material-symbols-outlined text-[20px]\">zoom_in</span>");
        builder.CloseElement();
        builder.OpenElement(66, "button");
        builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _designer.ZoomOut()));
        builder.AddAttribute(68, "title", Loc["Btn_ZoomOut"].ToString());
        builder.AddAttribute(69, "class", canvasButtonClass);
        builder.AddMarkupContent(70, "<span class=\"material-symbols-outlined text-[20px]\">zoom_out</span>");
        builder.CloseElement();
        builder.OpenElement(71, "button");
        builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _designer.FitToScreen()));
        builder.AddAttribute(73, "title", Loc["Btn_FitToScreen"].ToString());
        builder.AddAttribute(74, "class", canvasButtonClass);
        builder.AddMarkupContent(75, "<span class=\"material-symbols-outlined text-[20px]\">fit_screen</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Properties panel
        builder.OpenElement(76, "aside");
        builder.AddAttribute(77, "class", "w-80 border-l border-outline-variant/10 bg-surface-container-low/40 backdrop-blur-2xl z-20 overflow-hidden");
        // The panel is skipped until a render has captured the designer, because it needs the
        // Diagram.
        if (_designer != null)
        {
            builder.OpenComponent<WorkflowPropertiesPanel>(78);
            builder.AddComponentParameter(79, "SelectedNode", SelectedNode);
            builder.AddComponentParameter(80, "SelectedLink", SelectedLink);
            builder.AddComponentParameter(81, "Diagram", _designer.Diagram);
            // The dictionaries are passed as references, so changes made in the panel are the ones
            // CreateGraphDataFromDesigner reads.
            builder.AddComponentParameter(82, "NodeTypes", NodeTypes);
            builder.AddComponentParameter(83, "NodeApprovers", NodeApprovers);
            builder.AddComponentParameter(84, "NodeDurations", NodeDurations);
            builder.AddComponentParameter(85, "NodeSlas", NodeSlas);
            builder.AddComponentParameter(86, "SubWorkflowIds", SubWorkflowIds);
            builder.AddComponentParameter(87, "NodeHttpProperties", NodeHttpProperties);
            builder.AddComponentParameter(88, "NodeProperties", NodeProperties);
            builder.AddComponentParameter(89, "LinkConditions", LinkConditions);
            builder.AddComponentParameter(90, "LinkLabels", LinkLabels);
            builder.AddComponentParameter(91, "PortLabels", PortLabels);
            builder.AddComponentParameter(92, "UserList", UserList);
            builder.AddComponentParameter(93, "RoleList", RoleList);
            builder.AddComponentParameter(94, "AvailableWorkflows", AvailableWorkflows);
            // CanEdit lets the panel show values while blocking edits for users who cannot edit.
            builder.AddComponentParameter(95, "CanEdit", CanEdit);
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Template dialog
        builder.OpenComponent<MudDialog>(96);
        builder.AddComponentParameter(97, "Options", DialogOptions);
        // Visibility follows ShowTemplateModal, and VisibleChanged writes the flag back when the
        // dialog closes itself.
        builder.AddComponentParameter(98, "Visible", ShowTemplateModal);
        builder.AddComponentParameter(99, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => ShowTemplateModal = value));
        builder.AddAttribute(100, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(101);
            title.AddComponentParameter(102, "Typo", Typo.h6);
            title.AddAttribute(103, "ChildContent", (RenderFragment)(text =>
            {
                text.OpenComponent<MudIcon>(104);
                text.AddComponentParameter(105, "Icon", Icons.Material.Filled.Save);
                text.AddComponentParameter(106, "Class", "mr-3");
                text.CloseComponent();
                text.AddContent(107, " ");
                text.AddContent(108, Loc["WorkflowDesign_TemplateModalTitle"].ToString());
            }));
            title.CloseComponent();
        }));
        builder.AddAttribute(109, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudTextField<string>>(110);
            content.AddComponentParameter(111, "Label", Loc["WorkflowDesign_TemplateName"].ToString());
            content.AddComponentParameter(112, "Variant", Variant.Outlined);
            // Value and ValueChanged make a two-way binding to TemplateName.
            content.AddComponentParameter(113, "Value", TemplateName);
            content.AddComponentParameter(114, "ValueChanged", EventCallback.Factory.Create<string>(this, value => TemplateName = value));
            content.CloseComponent();

            content.OpenComponent<MudSelect<string>>(115);
            content.AddComponentParameter(116, "Label", Loc["WorkflowDesign_TemplateCategory"].ToString());
            content.AddComponentParameter(117, "Variant", Variant.Outlined);
            content.AddComponentParameter(118, "Class", "mt-3");
            content.AddComponentParameter(119, "Value", TemplateCategory);
            content.AddComponentParameter(120, "ValueChanged", EventCallback.Factory.Create<string>(this, value => TemplateCategory = value));
            content.AddComponentParameter(121, "ChildContent", (RenderFragment)(items =>
            {
                // Each item uses four sequence numbers, so the blocks start at 122, 126, 130 and
                // 134 without overlapping.
                AddCategoryItem(items, 122, "General", "Category_General");
                AddCategoryItem(items, 126, "HR", "Category_HR");
                AddCategoryItem(items, 130, "Finance", "Category_Finance");
                AddCategoryItem(items, 134, "IT", "Category_IT");
            }));
            content.CloseComponent();

            // Numbering resumes at 138, just past the last category block (134 to 137).
            content.OpenComponent<MudTextField<string>>(138);
            content.AddComponentParameter(139, "Label", Loc["Common_Description"].ToString());
            content.AddComponentParameter(140, "Variant", Variant.Outlined);
            content.AddComponentParameter(141, "Lines", 3);
            content.AddComponentParameter(142, "Class", "mt-3");
            content.AddComponentParameter(143, "Value", TemplateDescription);
            content.AddComponentParameter(144, "ValueChanged", EventCallback.Factory.Create<string>(this, value => TemplateDescription = value));
            content.CloseComponent();
        }));
        builder.AddAttribute(145, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(146);
            // Cancel only hides the dialog; the typed template values stay for the next opening,
            // apart from the name, which OpenTemplateModal resets.
            actions.AddComponentParameter(147, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseTemplateModal));
            actions.AddAttribute(148, "ChildContent", (RenderFragment)(text => text.AddContent(149, Loc["Btn_Cancel"].ToString())));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(150);
            actions.AddComponentParameter(151, "Color", Color.Primary);
            // Runs SaveAsTemplate, which closes the dialog only when the request succeeds.
            actions.AddComponentParameter(152, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsTemplate));
            actions.AddAttribute(153, "ChildContent", (RenderFragment)(text => text.AddContent(154, Loc["Btn_CreateTemplate"].ToString())));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds one select item using sequence through sequence+3, for the component, its value, its
    /// child content and the localized text.
    /// </summary>
    private void AddCategoryItem(RenderTreeBuilder builder, int sequence, string value, string resourceKey)
    {
        builder.OpenComponent<MudSelectItem<string>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", value);
        builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(text => text.AddContent(sequence + 3, Loc[resourceKey].ToString())));
        builder.CloseComponent();
    }
}
