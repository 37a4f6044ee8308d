// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// The workflow engine. An instance runs on a snapshot of the designer's GraphData (its DefinitionJson) with its
// variables in ContextDataJson. Walking from the Start node, each node passed is logged as `StepExecuted` (StepId =
// node id) and the walk follows the node's outgoing links, until every branch waits: Approval and User Task on a task
// for the resolved approver, Timer on its duration, Sub-workflow on its child instance, Webhook on a resume.
// Completing a task follows the links whose label (or source port label) is the outcome; End completes the instance
// once no branch is open, Terminate at once. Scripts (conditions, pre/post scripts, field scripts) run on Jint with the
// variables as globals and as `model`.
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;
using Jint;
using Microsoft.AspNetCore.Http.HttpResults;

namespace FendaVio.Api;

public static class WorkflowEngine
{
    private static readonly HttpClient Http = new();
    private static readonly JsonSerializerOptions CaseInsensitive = new() { PropertyNameCaseInsensitive = true };
    private static readonly StringComparison Ci = StringComparison.OrdinalIgnoreCase;

    /// <summary>Starts a Running instance of the definition for the initiator and walks it; throws when the design has no Start node.</summary>
    public static async Task<InstanceRecord> Start(Store store, WorkflowDefinitionRecord definition, string initiatorEmail,
        IDictionary<string, object?>? inputs, InstanceRecord? parent = null, string? parentNodeId = null)
    {
        var graph = Parse(definition.DefinitionJson);
        var start = graph.Nodes.FirstOrDefault(n => n.Type == "Start") ?? graph.Nodes.FirstOrDefault(n => n.Title.Contains("Start"))
            ?? throw new InvalidOperationException($"The workflow \"{definition.Name}\" has no Start node.");
        var context = new JsonObject();
        foreach (var (key, value) in inputs ?? new Dictionary<string, object?>()) context[key] = JsonSerializer.SerializeToNode(value);
        var instance = new InstanceRecord
        {
            TenantId = definition.TenantId, DefinitionId = definition.Id, DefinitionName = definition.Name, InitiatorEmail = initiatorEmail,
            DefinitionJson = definition.DefinitionJson, ContextDataJson = context.ToJsonString(), ParentInstanceId = parent?.Id, ParentNodeId = parentNodeId,
        };
        lock (store.Sync) store.Instances.Add(instance);
        store.LogWorkflowEvent(instance, "Started", null, $"Workflow started: {definition.Name}", initiatorEmail);
        store.WriteAudit(instance.TenantId, "WorkflowInstance", instance.Id.ToString(), "Create", $"Workflow started: {definition.Name}",
            null, new { instance.DefinitionName, instance.InitiatorEmail }, Principal(store, instance.TenantId, initiatorEmail), null);
        _ = store.RaiseWebhookEvent(instance.TenantId, "workflow.started", new { instanceId = instance.Id, instance.DefinitionName, initiator = initiatorEmail });
        await Walk(store, instance, graph, [start.Id], initiatorEmail);
        return instance;
    }

    /// <summary>Completes a task the caller has already marked Completed: merges the updates, then follows the outcome.</summary>
    public static async Task CompleteTask(Store store, TaskRecord task, TaskCompletionRequest request, string userEmail)
    {
        InstanceRecord? instance;
        lock (store.Sync)
        {
            instance = store.Instances.FirstOrDefault(i => i.Id == task.WorkflowInstanceId);
            task.CompletedAt = DateTime.UtcNow;
            task.CompletedBy = userEmail;
            task.Outcome = string.IsNullOrWhiteSpace(request.Outcome) ? (request.Approved ? "Approved" : "Rejected") : request.Outcome.Trim();
            task.Approved = request.Approved;
            task.Comment = request.Comment;
        }
        if (instance is null) return;
        if (request.Updates is { Count: > 0 })
        {
            var context = Context(instance);
            foreach (var (key, value) in request.Updates) context[key] = JsonSerializer.SerializeToNode(value);
            instance.ContextDataJson = context.ToJsonString();
        }
        store.LogWorkflowEvent(instance, "TaskCompleted", task.NodeId, $"Task completed by {userEmail}: {task.Outcome}", userEmail,
            new { task.Outcome, task.Approved, task.Comment });
        _ = store.RaiseWebhookEvent(instance.TenantId, "task.completed", new { taskId = task.Id, instanceId = instance.Id, task.StepName, task.Outcome, completedBy = userEmail });
        if (!string.Equals(instance.InitiatorEmail, userEmail, Ci))
            store.Notify(instance.TenantId, instance.InitiatorEmail, "Task completed", $"{task.StepName} ({instance.DefinitionName}): {task.Outcome} by {userEmail}");
        await Continue(store, instance, task.NodeId!, task.Outcome, request.Approved, userEmail);
    }

    /// <summary>Resumes an instance suspended on a Webhook node, following its link for `approved`.</summary>
    public static async Task Resume(Store store, InstanceRecord instance, bool approved, string? comment, string userEmail)
    {
        var graph = Parse(instance.DefinitionJson);
        var nodeId = instance.Waiting.FirstOrDefault(id => graph.Nodes.Any(n => n.Id == id && n.Type == "Webhook")) ?? instance.CurrentStep;
        store.LogWorkflowEvent(instance, "Resumed", nodeId, $"Workflow resumed by {userEmail}" + (string.IsNullOrWhiteSpace(comment) ? "" : $": {comment}"), userEmail);
        await Continue(store, instance, nodeId, null, approved, userEmail);
    }

    /// <summary>Runs a script on a model: the model's keys are globals too; the script changes `model` and `ui`.</summary>
    public static (string Model, string Ui) RunScript(string script, string modelJson, string uiJson = "{}")
    {
        var js = Js(modelJson);
        js.SetValue("__ui", uiJson);
        js.Execute("var ui = JSON.parse(__ui);");
        js.Execute(script);
        return (js.Evaluate("JSON.stringify(model)").AsString(), js.Evaluate("JSON.stringify(ui)").AsString());
    }

    /// <summary>A condition (e.g. `amount > 1000`) on the variables, true by JavaScript's truthiness.</summary>
    public static bool IsTrue(string expression, string modelJson) =>
        Jint.Runtime.TypeConverter.ToBoolean(Js(modelJson).Evaluate(expression));

    /// <summary>
    /// The task's assignee: `role:X` and emails as given, `initiator`, `manager:N` (N levels up the initiator's
    /// managers, the highest found when the chain is shorter), a position (its first active holder), a department (its
    /// manager, else its first member) or a form variable (its value). Nobody found falls back to `role:Admin`.
    /// </summary>
    public static string ResolveApprover(Store store, InstanceRecord instance, NodeData node)
    {
        var approver = (node.Approver ?? "").Trim();
        var type = Prop(node, "AssignmentType");
        lock (store.Sync)
        {
            var users = store.Users.Where(u => u.TenantId == instance.TenantId && u.IsActive).ToList();
            string? found = null;
            if (approver.StartsWith("role:", Ci)) return approver;
            if (approver.Equals("initiator", Ci) || type == "Initiator") found = instance.InitiatorEmail;
            else if (approver.StartsWith("manager:", Ci))
            {
                var user = users.FirstOrDefault(u => u.Email.Equals(instance.InitiatorEmail, Ci));
                for (var level = int.TryParse(approver[8..], out var n) ? n : 1; level > 0 && user?.ManagerId is { } managerId; level--)
                    found = (user = users.FirstOrDefault(u => u.Id.ToString() == managerId))?.Email ?? found;
            }
            else if (type == "Position") found = users.FirstOrDefault(u => approver.Equals(u.Position, Ci))?.Email;
            else if (type == "Department")
                found = store.Definitions.FirstOrDefault(d => d.TenantId == instance.TenantId && d.Type == "Department" && d.Name.Equals(approver, Ci))?.ManagerId
                    ?? users.FirstOrDefault(u => approver.Equals(u.Department, Ci))?.Email;
            else if (type == "FormVariable") found = Text(Context(instance)[approver]);
            else if (approver.Contains('@')) found = approver;
            return string.IsNullOrWhiteSpace(found) ? "role:Admin" : found.Trim();
        }
    }

    private static async Task Walk(Store store, InstanceRecord instance, GraphData graph, IEnumerable<string> nodeIds, string actor, bool parallel = false)
    {
        var queue = new Queue<(string Id, bool Parallel)>(nodeIds.Select(id => (id, parallel)));
        NodeData? current = null;
        try
        {
            while (queue.Count > 0 && instance.Status is "Running" or "Suspended")
            {
                var (id, inParallel) = queue.Dequeue();
                if ((current = graph.Nodes.FirstOrDefault(n => n.Id == id)) is not { } node) continue;
                Script(instance, node.PreScript);
                switch (node.Type)
                {
                    case "Approval" or "User Task":
                        CreateTask(store, instance, graph, node, inParallel);
                        continue;
                    case "Timer":
                        Wait(instance, node.Id);
                        Schedule(Duration(Prop(node, "Duration")), () => Continue(store, instance, node.Id, null, null, "system"));
                        continue;
                    case "Sub-workflow":
                        Wait(instance, node.Id);
                        WorkflowDefinitionRecord? child;
                        lock (store.Sync)
                            child = Guid.TryParse(Prop(node, "WorkflowId"), out var childId) ? store.FindWorkflowDefinition(instance.TenantId, childId) : null;
                        if (child is null) throw new InvalidOperationException($"Sub-workflow \"{node.Title}\" names no workflow of this tenant.");
                        await Start(store, child, instance.InitiatorEmail, JsonSerializer.Deserialize<Dictionary<string, object?>>(instance.ContextDataJson), instance, node.Id);
                        continue;
                    case "Webhook":
                        Wait(instance, node.Id);
                        instance.Status = "Suspended";
                        store.LogWorkflowEvent(instance, "Suspended", node.Id, $"Waiting for an event: {node.Title}", actor);
                        continue;
                    case "HTTP Request":
                        await CallHttp(instance, node);
                        break;
                    case "AiTask":
                        AskAi(store, instance, node);
                        break;
                    case "End" or "Terminate":
                        Executed(store, instance, node, actor);
                        await Finish(store, instance, node, node.Type == "Terminate");
                        continue;
                }
                Executed(store, instance, node, actor);
                var next = Choose(instance, graph, node, null,
                    node.Type != "Condition" ? null : Prop(node, "Expression") is not { Length: > 0 } expression || IsTrue(expression, instance.ContextDataJson));
                if (next.Count == 0) await Finish(store, instance, node, false);
                foreach (var link in next) queue.Enqueue((link.TargetId, inParallel || next.Count > 1));
            }
        }
        catch (Exception ex)
        {
            (instance.Status, instance.CompletedAt, instance.CurrentStep) = ("Failed", DateTime.UtcNow, current?.Id ?? instance.CurrentStep);
            store.LogWorkflowEvent(instance, "Failed", instance.CurrentStep, $"Workflow failed: {ex.InnerException?.Message ?? ex.Message}", actor);
        }
        lock (store.Sync)
        {
            if (instance.Status is not ("Running" or "Suspended") || instance.Waiting.Contains(instance.CurrentStep)) return;
            if (store.Tasks.LastOrDefault(t => t.WorkflowInstanceId == instance.Id && t.Status == "Pending") is { } task)
                (instance.CurrentStep, instance.CurrentAssignee, instance.CurrentStepStartedAt) = (task.NodeId ?? "", task.AssignedTo, task.CreatedAt);
        }
    }

    /// <summary>The node waited on is done: logs it and walks on from it along the links for the outcome.</summary>
    private static async Task Continue(Store store, InstanceRecord instance, string nodeId, string? outcome, bool? approved, string actor)
    {
        if (instance.Status is not ("Running" or "Suspended")) return;
        var graph = Parse(instance.DefinitionJson);
        if (graph.Nodes.FirstOrDefault(n => n.Id == nodeId) is not { } node) return;
        instance.Waiting.Remove(nodeId);
        instance.Status = "Running";
        List<LinkData> next;
        try
        {
            Executed(store, instance, node, actor);
            next = Choose(instance, graph, node, outcome, approved);
        }
        catch (Exception ex)
        {
            (instance.Status, instance.CompletedAt, instance.CurrentStep) = ("Failed", DateTime.UtcNow, node.Id);
            store.LogWorkflowEvent(instance, "Failed", node.Id, $"Workflow failed: {ex.Message}", actor);
            return;
        }
        if (next.Count == 0) await Finish(store, instance, node, false);
        await Walk(store, instance, graph, next.Select(l => l.TargetId).ToList(), actor, next.Count > 1);
    }

    /// <summary>Completes the instance at End when no branch is open any more (at Terminate regardless, closing open tasks).</summary>
    private static async Task Finish(Store store, InstanceRecord instance, NodeData node, bool terminate)
    {
        bool rejected;
        lock (store.Sync)
        {
            var open = store.Tasks.Where(t => t.WorkflowInstanceId == instance.Id && t.Status == "Pending").ToList();
            if (!terminate && (open.Count > 0 || instance.Waiting.Count > 0)) return;
            open.ForEach(t => (t.Status, t.CompletedAt, t.Outcome) = ("Completed", DateTime.UtcNow, "Terminated"));
            instance.Waiting.Clear();
            (instance.Status, instance.CompletedAt, instance.CurrentStep, instance.CurrentAssignee, instance.CurrentStepStartedAt) =
                ("Completed", DateTime.UtcNow, "", null, null);
            rejected = store.Tasks.Where(t => t.WorkflowInstanceId == instance.Id && t.Approved != null).OrderBy(t => t.CompletedAt).LastOrDefault()?.Approved == false;
        }
        var message = terminate ? $"Workflow terminated at {node.Title}" : "Workflow completed";
        store.LogWorkflowEvent(instance, "Completed", node.Id, message, "system", new { terminated = terminate, rejected });
        store.WriteAudit(instance.TenantId, "WorkflowInstance", instance.Id.ToString(), "Update", $"{message}: {instance.DefinitionName}",
            new { Status = "Running" }, new { instance.Status, instance.CompletedAt }, null, null);
        _ = store.RaiseWebhookEvent(instance.TenantId, rejected ? "workflow.rejected" : "workflow.completed", new { instanceId = instance.Id, instance.DefinitionName, terminated = terminate });
        store.Notify(instance.TenantId, instance.InitiatorEmail, "Workflow completed", $"{instance.DefinitionName}: {message}", rejected ? "Warning" : "Success");

        InstanceRecord? parent;
        lock (store.Sync) parent = store.Instances.FirstOrDefault(i => i.Id == instance.ParentInstanceId);
        if (parent is null || instance.ParentNodeId is null) return;
        var context = Context(parent);
        foreach (var (key, value) in Context(instance)) context[key] = value?.DeepClone();
        parent.ContextDataJson = context.ToJsonString();
        await Continue(store, parent, instance.ParentNodeId, null, null, "system");
    }

    private static void CreateTask(Store store, InstanceRecord instance, GraphData graph, NodeData node, bool parallel)
    {
        var assignee = ResolveApprover(store, instance, node);
        var options = Outgoing(graph, node).Select(l => Label(node, l)).Where(l => l != "").Distinct().ToList();
        var task = new TaskRecord
        {
            TenantId = instance.TenantId, WorkflowInstanceId = instance.Id, NodeId = node.Id, StepName = node.Title, AssignedTo = assignee,
            Description = (parallel ? "[Parallel] " : "") + $"Action required: {node.Title}", AvailableOptions = options.Count > 0 ? options : null,
        };
        if (int.TryParse(Prop(node, "SlaMinutes"), out var sla) && sla > 0) task.DueAt = task.CreatedAt.AddMinutes(sla);
        lock (store.Sync)
        {
            store.Tasks.Add(task);
            (instance.CurrentStep, instance.CurrentAssignee, instance.CurrentStepStartedAt) = (node.Id, assignee, task.CreatedAt);
        }
        store.LogWorkflowEvent(instance, "TaskCreated", node.Id, $"Task created for {assignee}: {node.Title}", "system", new { assignee, task.DueAt });
        store.Notify(instance.TenantId, assignee, "New task", $"{task.Description} ({instance.DefinitionName})");
        if (task.DueAt is { } due)
            Schedule(due - DateTime.UtcNow, () =>
            {
                if (task.Status != "Pending") return Task.CompletedTask;
                store.LogWorkflowEvent(instance, "Escalation", node.Id, $"SLA of {sla} minutes exceeded: {node.Title} ({assignee})", "system");
                store.Notify(instance.TenantId, assignee, "Task overdue", $"{node.Title} ({instance.DefinitionName}) is past its SLA.", "Warning");
                return Task.CompletedTask;
            });
    }

    /// <summary>
    /// The links to follow from a node. For a decision (a task's outcome, a condition, a resume): the links labelled
    /// with the outcome; when none is, the first label's links for approved/true and the second label's otherwise
    /// (Onay/Red, Yes/No). Then links whose condition is false drop out.
    /// </summary>
    private static List<LinkData> Choose(InstanceRecord instance, GraphData graph, NodeData node, string? outcome, bool? approved)
    {
        var all = Outgoing(graph, node);
        var links = all;
        var labels = links.Select(l => Label(node, l)).Where(l => l != "").Distinct().ToList();
        if (labels.Count > 0 && approved is { } yes)
        {
            var label = labels.FirstOrDefault(l => l.Equals(outcome?.Trim(), Ci)) ?? labels.ElementAtOrDefault(yes ? 0 : 1);
            links = links.Where(l => Label(node, l).Equals(label ?? "", Ci)).ToList();
        }
        var chosen = links.Where(l => string.IsNullOrWhiteSpace(l.Condition) || IsTrue(l.Condition, instance.ContextDataJson)).ToList();
        if (chosen.Count == 0 && all.Count > 0)
            throw new InvalidOperationException($"No path leads on from \"{node.Title}\"" + (outcome is null ? "." : $" for \"{outcome}\"."));
        return chosen;
    }

    /// <summary>A node's outgoing links in the order of its ports (the first output is the approve/true side).</summary>
    private static List<LinkData> Outgoing(GraphData graph, NodeData node) =>
        graph.Links.Where(l => l.SourceId == node.Id)
            .OrderBy(l => node.Ports?.FindIndex(p => p.Id == l.SourcePortId) is >= 0 and var i ? i : int.MaxValue).ToList();

    private static string Label(NodeData node, LinkData link) =>
        (string.IsNullOrWhiteSpace(link.Label) ? node.Ports?.FirstOrDefault(p => p.Id == link.SourcePortId)?.Label : link.Label)?.Trim() ?? "";

    private static void Executed(Store store, InstanceRecord instance, NodeData node, string actor)
    {
        Script(instance, node.PostScript);
        store.LogWorkflowEvent(instance, "StepExecuted", node.Id, $"Step executed: {node.Title}", actor, new { node.Type, node.Title });
    }

    private static void Wait(InstanceRecord instance, string nodeId)
    {
        instance.Waiting.Add(nodeId);
        (instance.CurrentStep, instance.CurrentAssignee, instance.CurrentStepStartedAt) = (nodeId, null, DateTime.UtcNow);
    }

    private static async Task CallHttp(InstanceRecord instance, NodeData node)
    {
        var method = Prop(node, "Method") is { Length: > 0 } m ? m : "GET";
        var url = Fill(Prop(node, "Url"), instance);
        using var request = new HttpRequestMessage(new HttpMethod(method), url);
        if (method != "GET" && Fill(Prop(node, "Body"), instance) is { Length: > 0 } body)
            request.Content = new StringContent(body, Encoding.UTF8, Prop(node, "ContentType") is { Length: > 0 } type ? type : "application/json");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(int.TryParse(Prop(node, "Timeout"), out var s) && s > 0 ? s : 30));
        using var response = await Http.SendAsync(request, timeout.Token);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"{node.Title}: {method} {url} answered {(int)response.StatusCode} {response.ReasonPhrase}");
        var context = Context(instance);
        context["HttpStatus"] = (int)response.StatusCode;
        try { context["HttpResponse"] = JsonNode.Parse(text); } catch (JsonException) { context["HttpResponse"] = text; }
        instance.ContextDataJson = context.ToJsonString();
    }

    /// <summary>Asks the AI stand-in the node's prompt ({{field}} filled in); the answer goes to the variable AiResponse.</summary>
    private static void AskAi(Store store, InstanceRecord instance, NodeData node)
    {
        var result = SystemEndpoints.Process(new AiPromptRequest { Prompt = Fill(Prop(node, "Prompt"), instance) },
            Principal(store, instance.TenantId, instance.InitiatorEmail), store);
        var context = Context(instance);
        context["AiResponse"] = result is Ok<AiPromptResponse> ok ? ok.Value!.Response
            : throw new InvalidOperationException($"{node.Title}: {(result as ContentHttpResult)?.ResponseContent}");
        instance.ContextDataJson = context.ToJsonString();
    }

    private static void Script(InstanceRecord instance, string? script)
    {
        if (!string.IsNullOrWhiteSpace(script)) instance.ContextDataJson = RunScript(script, instance.ContextDataJson).Model;
    }

    private static Engine Js(string modelJson)
    {
        var js = new Engine(o => o.TimeoutInterval(TimeSpan.FromSeconds(5)));
        js.SetValue("__model", string.IsNullOrWhiteSpace(modelJson) ? "{}" : modelJson);
        js.Execute("var model = JSON.parse(__model); for (var k in model) if (!(k in globalThis)) globalThis[k] = model[k];");
        return js;
    }

    private static void Schedule(TimeSpan delay, Func<Task> action) =>
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromMilliseconds(Math.Clamp(delay.TotalMilliseconds, 0, int.MaxValue)));
            await action();
        });

    /// <summary>The designer's durations: 30s, 15m, 2h, 1d (a bare number is minutes).</summary>
    private static TimeSpan Duration(string? text)
    {
        var match = Regex.Match(text ?? "", @"^\s*(\d+(?:\.\d+)?)\s*([smhd]?)\s*$", RegexOptions.IgnoreCase);
        if (!match.Success) return TimeSpan.FromMinutes(1);
        var value = double.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        return match.Groups[2].Value.ToLowerInvariant() switch
        {
            "s" => TimeSpan.FromSeconds(value), "h" => TimeSpan.FromHours(value), "d" => TimeSpan.FromDays(value), _ => TimeSpan.FromMinutes(value),
        };
    }

    private static string Fill(string? template, InstanceRecord instance)
    {
        var context = Context(instance);
        return Regex.Replace(template ?? "", @"\{\{\s*([^}\s]+)\s*\}\}", m => Text(context[m.Groups[1].Value]) ?? "").Trim();
    }

    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var s) ? s : node?.ToJsonString();

    private static string? Prop(NodeData node, string key) =>
        node.Properties is { } props && props.TryGetValue(key, out var value) ? value?.ToString() : null;

    private static GraphData Parse(string json) =>
        string.IsNullOrWhiteSpace(json) ? new GraphData() : JsonSerializer.Deserialize<GraphData>(json, CaseInsensitive) ?? new GraphData();

    private static JsonObject Context(InstanceRecord instance) =>
        JsonNode.Parse(string.IsNullOrWhiteSpace(instance.ContextDataJson) ? "{}" : instance.ContextDataJson) as JsonObject ?? new JsonObject();

    /// <summary>The stored user's claims (for the audit writer and the AI stand-in), or just the tenant.</summary>
    private static ClaimsPrincipal Principal(Store store, Guid tenantId, string email)
    {
        lock (store.Sync)
            return new ClaimsPrincipal(new ClaimsIdentity(store.FindUserByEmail(tenantId, email) is { } user
                ? TokenService.Claims(user, store.FindTenant(tenantId)?.Name ?? "")
                : [new Claim("TenantId", tenantId.ToString()), new Claim(ClaimTypes.Email, email)], "Engine"));
    }
}
