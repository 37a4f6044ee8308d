/*
 * Exercises the workflow API and its Blazor pages together through the shared app fixture: API
 * tests post requests with an authenticated HttpClient, and UI tests render MudBlazor providers
 * and pages in a context signed in through the fixture. Node, Link and Graph build a definition
 * graph whose start node points at an initiator form with one required "title" field. DefineAsync
 * saves that graph under a random name, StartAsync starts an instance and re-reads its details,
 * and TasksAsync narrows an assignee's tasks to one instance. Each test defines its own workflow,
 * so data left by other tests in the collection cannot match its lookups.
 */
using System.Net.Http.Json;
using System.Text.Json;
using AngleSharp.Dom;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;
using FendaVio.UI.Layouts;
using FendaVio.UI.Pages.Tasks;
using FendaVio.UI.Pages.Workflows;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using ApplicationsPage = FendaVio.UI.Pages.Applications.Index;

namespace FendaVio.Tests;

/// <summary>Applications and their menu, starting workflows, my tasks, task detail and the engine behind them.</summary>
[Collection(nameof(AppCollection))]
public class WorkflowRuntimeTests(AppFixture app)
{
    /// <summary>
    /// Port order matters: Link refers to ports by index, so 0 is "Onay" and 1 is "Red".
    /// </summary>
    private static readonly string[] ApprovalPorts = ["Onay", "Red"];

    /// <summary>
    /// Ports are numbered "{id}-{index}" from the output labels, so Node("approval", ..., "Onay",
    /// "Red") yields ports approval-0 and approval-1. Title is set to the id.
    /// </summary>
    internal static NodeData Node(string id, string type, string? approver = null, Dictionary<string, object>? props = null, params string[] outputs) => new()
    {
        Id = id, Title = id, Type = type, Approver = approver, Properties = props,
        Ports = outputs.Select((label, i) => new PortData { Id = $"{id}-{i}", Alignment = "Right", Label = label }).ToList(),
    };

    /// <summary>
    /// The port index is turned into the same "{from}-{index}" id that Node generates, so
    /// Link("approval", "rework", 1) leaves through approval-1, the "Red" port. With no index,
    /// SourcePortId stays null.
    /// </summary>
    internal static LinkData Link(string from, string to, int? port = null) =>
        new() { SourceId = from, TargetId = to, SourcePortId = port is { } p ? $"{from}-{p}" : null };

    /// <summary>Start (its initiator form holds a required Text field "title") → the given nodes.</summary>
    internal static GraphData Graph(IEnumerable<NodeData> nodes, params LinkData[] links)
    {
        // This is the only field, and it is required; StartAsync's default inputs fill it with
        // "t".
        var fields = new List<FormField> { new() { Id = "f1", Name = "title", Label = "Title", Type = "Text", IsRequired = true } };
        // InitiatorFormIds holds a JSON string (["form"]) that names the form node by its id, not
        // a nested array.
        var start = Node("start", "Start", props: new() { ["InitiatorFormIds"] = JsonSerializer.Serialize(new[] { "form" }) });
        // FormFields is also stored as a serialized string; tests that need other fields overwrite
        // this property after calling Graph.
        var form = Node("form", "Form", props: new() { ["FormFields"] = JsonSerializer.Serialize(fields) });
        // Start and form come first and the caller's nodes follow. Links come only from the
        // caller, so the form node is tied to start only through InitiatorFormIds.
        return new GraphData { Nodes = [start, form, .. nodes], Links = [.. links] };
    }

    internal static async Task<(Guid Id, string Name)> DefineAsync(HttpClient admin, GraphData graph)
    {
        // Eight hex characters of a new GUID make the name unique per call. Tests then find their
        // own instances by DefinitionName.
        var name = "Flow " + Guid.NewGuid().ToString("N")[..8];
        // The graph is sent as a JSON string in definitionJson, not as a nested object.
        var response = await admin.PostAsJsonAsync("api/workflow-definitions", new { name, definitionJson = JsonSerializer.Serialize(graph) });
        // EnsureSuccessStatusCode throws on a failed save before the body is read as the new
        // definition's Guid.
        return (await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<Guid>(), name);
    }

    internal static async Task<WorkflowInstanceDetailsDto> StartAsync(HttpClient client, Guid definitionId, object? inputs = null)
    {
        // Caller inputs replace the default object entirely, so callers that pass inputs include
        // title themselves to satisfy the required field.
        var response = await client.PostAsJsonAsync("api/workflow-instances", new { definitionId, inputs = inputs ?? new { title = "t" } });
        // The start response carries only instanceId. The details are fetched afterwards, so
        // callers assert on the status and step as they stand right after start.
        var id = (await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>()).GetProperty("instanceId").GetGuid();
        return await InstanceAsync(client, id);
    }

    /// <summary>
    /// GetFromJsonAsync throws on a non-success status, so the null-forgiving result is only
    /// reached with a body.
    /// </summary>
    private static async Task<WorkflowInstanceDetailsDto> InstanceAsync(HttpClient client, Guid id) =>
        (await client.GetFromJsonAsync<WorkflowInstanceDetailsDto>($"api/workflow-instances/{id}"))!;

    /// <summary>
    /// The email is escaped because it contains "@". The list covers every task of that assignee,
    /// so it is narrowed to the one instance.
    /// </summary>
    private static async Task<List<UserTaskDto>> TasksAsync(HttpClient client, Guid instanceId, string assignee) =>
        (await client.GetFromJsonAsync<List<UserTaskDto>>("api/user-tasks?userEmail=" + Uri.EscapeDataString(assignee)))!
            .Where(t => t.WorkflowInstanceId == instanceId).ToList();

    private static void Click(IRenderedComponent<IComponent> host, Func<IElement, bool> match)
    {
        // Rendering is asynchronous, so this waits until a matching button exists, then queries
        // again and clicks the first match. A bunit timeout fails the test if the button never
        // appears.
        host.WaitForState(() => host.FindAll("button").Any(match));
        host.FindAll("button").First(match).Click();
    }

    /// <summary>Approval (role:Admin; Onay → End, Red → User Task "rework" for the initiator → End).</summary>
    private static GraphData ApprovalGraph() => Graph(
        [Node("approval", "Approval", "role:Admin", null, ApprovalPorts), Node("rework", "User Task", "initiator"), Node("end", "End")],
        Link("start", "approval"), Link("approval", "end", 0), Link("approval", "rework", 1), Link("rework", "end"));

    [Fact]
    public async Task Applications_page_adds_an_application_that_the_menu_then_shows()
    {
        await using var context = app.CreateContext();
        await app.SignInAsync(context);
        // The popover and dialog providers share one context with the menu and page, so the page's
        // dialog renders into dialogs and the menu sees the saved application.
        context.Render<MudPopoverProvider>();
        var dialogs = context.Render<MudDialogProvider>();
        var menu = context.Render<NavMenu>();
        var page = context.Render<ApplicationsPage>();
        var name = "Portal " + Guid.NewGuid().ToString("N")[..6];

        Click(page, b => b.TextContent.Contains("New application"));
        // The dialog opens after the click, so typing waits until its "Application name" field is
        // rendered.
        dialogs.WaitForState(() => dialogs.FindComponents<MudTextField<string>>().Any(f => f.Instance.Label == "Application name"));
        Assert.Contains("New application", dialogs.Find(".mud-dialog").TextContent);
        dialogs.FindComponents<MudTextField<string>>().Single(f => f.Instance.Label == "Application name").Find("input").Change(name);
        dialogs.FindComponents<MudTextField<string>>().Single(f => f.Instance.Label == "URL").Find("input").Change("https://portal.example");
        // The matcher skips a disabled Save, so Click keeps waiting until the entered values
        // enable the button.
        Click(dialogs, b => b.TextContent.Trim().EndsWith("Save") && !b.HasAttribute("disabled"));

        page.WaitForAssertion(() => Assert.Contains(name, page.Markup));
        menu.WaitForAssertion(() => Assert.Contains(name, menu.Find($"a[href='https://portal.example']").TextContent));
        // Besides the rendered menu, the menu API must return the application with a non-empty id.
        var menuApps = await (await app.AdminClientAsync()).GetFromJsonAsync<List<ApplicationDefinition>>("api/applications/menu");
        Assert.Contains(menuApps!, a => a.Name == name && a.Id != Guid.Empty);
    }

    [Fact]
    public async Task Start_page_starts_the_workflow_with_the_form_and_leaves_without_asking()
    {
        var admin = await app.AdminClientAsync();
        var (definitionId, name) = await DefineAsync(admin, ApprovalGraph());
        await using var context = app.CreateContext();
        await app.SignInAsync(context);
        var dialogs = context.Render<MudDialogProvider>();
        var navigation = context.Services.GetRequiredService<NavigationManager>();
        // Navigating away from the base URI first means the later comparison with BaseUri proves
        // the page navigated home after starting.
        navigation.NavigateTo($"/applications/{definitionId}");
        var page = context.Render<StartWorkflow>(p => p.Add(x => x.DefinitionId, definitionId));

        // The only input is the form's title field.
        page.WaitForElement("input").Input("New laptop");
        Click(page, b => b.TextContent.Contains("Start workflow"));

        page.WaitForAssertion(() => Assert.Equal(navigation.BaseUri, navigation.Uri));
        // No confirmation dialog may appear on leaving.
        Assert.Empty(dialogs.FindAll(".mud-dialog"));
        var instance = (await admin.GetFromJsonAsync<List<WorkflowInstanceDto>>("api/workflow-instances"))!.Single(i => i.DefinitionName == name);
        var details = await InstanceAsync(admin, instance.Id);
        // Right after start the instance waits on the approval node, assigned to its approver
        // "role:Admin".
        Assert.Equal(("Running", "approval", "role:Admin"), (details.Status, details.CurrentStep, details.CurrentAssignee));
        Assert.Equal("New laptop", JsonDocument.Parse(details.ContextDataJson).RootElement.GetProperty("title").GetString());
        // The task's options are the approval node's port labels, in port order.
        Assert.Equal(["Onay", "Red"], (await TasksAsync(admin, instance.Id, AppFixture.AdminEmail)).Single().AvailableOptions!);
    }

    [Fact]
    public async Task Start_page_lists_an_empty_required_field_and_starts_nothing()
    {
        var admin = await app.AdminClientAsync();
        var (definitionId, name) = await DefineAsync(admin, ApprovalGraph());
        await using var context = app.CreateContext();
        await app.SignInAsync(context);
        var dialogs = context.Render<MudDialogProvider>();
        var page = context.Render<StartWorkflow>(p => p.Add(x => x.DefinitionId, definitionId));

        // Waiting for the input makes sure the form is rendered, but the title is left empty.
        page.WaitForElement("input");
        Click(page, b => b.TextContent.Contains("Start workflow"));

        // The message names the form node id in brackets and the field's label, not its name.
        dialogs.WaitForAssertion(() => Assert.Contains("[form] \"Title\" is required.", dialogs.Find(".mud-dialog").TextContent));
        Assert.DoesNotContain((await admin.GetFromJsonAsync<List<WorkflowInstanceDto>>("api/workflow-instances"))!, i => i.DefinitionName == name);
    }

    [Fact]
    public async Task Start_form_keeps_the_latest_typing_when_an_earlier_field_script_answers_last()
    {
        var admin = await app.AdminClientAsync();
        // The script takes longer for a short title, so the first keystroke's answer comes back last.
        var script = "if (title.length < 3) { var t = Date.now(); while (Date.now() - t < 800) {} } model.code = title.toUpperCase();";
        var fields = new List<FormField> { new() { Id = "f1", Name = "title", Label = "Title", Type = "Text", OnChangeScript = script } };
        // A plain Start → End graph; only the form's field differs from Graph's default.
        var graph = Graph([Node("end", "End")], Link("start", "end"));
        // The replacement field is not required, and its change script writes the upper-cased
        // title into model.code.
        graph.Nodes.Single(n => n.Id == "form").Properties!["FormFields"] = JsonSerializer.Serialize(fields);
        var (definitionId, _) = await DefineAsync(admin, graph);
        await using var context = app.CreateContext();
        await app.SignInAsync(context);
        var page = context.Render<StartWorkflow>(p => p.Add(x => x.DefinitionId, definitionId));

        // "ab" is shorter than 3, so its script call spins for 800 ms, while "abc" returns at
        // once. The "AB" answer therefore arrives after "ABC".
        page.WaitForElement("input").Input("ab");
        page.Find("input").Input("abc");
        var form = page.FindComponent<FendaVio.UI.Components.Workflow.FormRenderer>().Instance;
        page.WaitForAssertion(() => Assert.Equal("ABC", form.Model.GetValueOrDefault("code")?.ToString()));
        // 1500 ms outlasts the 800 ms spin, so the stale "AB" answer has come back before the
        // model is checked again.
        await Task.Delay(1500);
        Assert.Equal(("abc", "ABC"), (form.Model["title"].ToString(), form.Model["code"].ToString()));
    }

    [Fact]
    public async Task Task_form_table_sorts_rows_that_lack_a_column_beside_an_added_row()
    {
        var admin = await app.AdminClientAsync();
        // A Table field whose qty column is numeric, which makes the sort order below depend on
        // numbers.
        var table = new FormField
        {
            Name = "items", Label = "Items", Type = "Table",
            Columns = [new() { Name = "name", Title = "Item" }, new() { Name = "qty", Title = "Qty", Type = "Number" }],
        };
        var graph = ApprovalGraph();
        graph.Nodes.Single(n => n.Id == "form").Properties!["FormFields"] = JsonSerializer.Serialize(new[] { table });
        // "pens" has no qty, and "paper" has qty 3.
        var instance = await StartAsync(admin, (await DefineAsync(admin, graph)).Id,
            new { title = "t", items = new object[] { new { name = "paper", qty = 3 }, new { name = "pens" } } });
        var task = (await TasksAsync(admin, instance.Id, AppFixture.AdminEmail)).Single();
        await using var context = app.CreateContext();
        await app.SignInAsync(context);
        var page = context.Render<TaskDetail>(p => p.Add(x => x.TaskId, task.Id));

        // The two rows from the start inputs must be rendered before a row is added.
        page.WaitForState(() => page.FindAll("tbody tr").Count == 2);
        // "Satır Ekle" adds a third, empty row. InvokeAsync runs the click on the renderer's
        // dispatcher.
        await page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Satır Ekle")).Click());
        await page.InvokeAsync(() => page.FindAll(".mud-table-sort-label").First(l => l.TextContent.Contains("Qty")).Click());

        // After sorting by Qty, the row with qty 3 is expected last, below the added row and the
        // row lacking a qty.
        page.WaitForAssertion(() => Assert.Contains("paper", page.FindAll(".mud-table-body tr").Last().TextContent));
    }

    [Fact]
    public async Task Task_detail_approves_and_the_instance_completes()
    {
        var admin = await app.AdminClientAsync();
        // Started by the admin with the approval graph, so the one open task sits on "approval"
        // for role:Admin.
        var instance = await StartAsync(admin, (await DefineAsync(admin, ApprovalGraph())).Id);
        var task = (await TasksAsync(admin, instance.Id, AppFixture.AdminEmail)).Single();
        await using var context = app.CreateContext();
        await app.SignInAsync(context);
        var navigation = context.Services.GetRequiredService<NavigationManager>();
        var page = context.Render<TaskDetail>(p => p.Add(x => x.TaskId, task.Id));

        page.WaitForAssertion(() => Assert.Contains("Action required: approval", page.Markup));
        // "Onay" is port 0, which links straight to the end node.
        Click(page, b => b.TextContent.Trim().EndsWith("Onay"));

        // After completing the task, the page is expected to move to the tasks list.
        page.WaitForAssertion(() => Assert.Equal(navigation.BaseUri + "tasks", navigation.Uri));
        var done = await InstanceAsync(admin, instance.Id);
        // A completed instance reports an empty CurrentStep rather than "end".
        Assert.Equal(("Completed", ""), (done.Status, done.CurrentStep));
        Assert.NotNull(done.CompletedAt);
        Assert.Equal("Completed", (await admin.GetFromJsonAsync<UserTaskDto>($"api/user-tasks/{task.Id}"))!.Status);
    }

    [Fact]
    public async Task My_tasks_quick_reject_follows_the_reject_path()
    {
        var admin = await app.AdminClientAsync();
        var (definitionId, name) = await DefineAsync(admin, ApprovalGraph());
        var instance = await StartAsync(admin, definitionId);
        await using var context = app.CreateContext();
        await app.SignInAsync(context);
        var dialogs = context.Render<MudDialogProvider>();
        var page = context.Render<MyTasks>();

        page.WaitForState(() => page.FindAll("tr").Any(r => r.TextContent.Contains(name)));
        // The row's Reject button opens a confirmation that the next line accepts.
        page.FindAll("tr").First(r => r.TextContent.Contains(name)).QuerySelector("button[title=Reject]")!.Click();
        Click(dialogs, b => b.TextContent.Trim().EndsWith("Reject"));

        // Rejecting takes port 1 ("Red") to the rework user task, which the row then shows as its
        // step.
        page.WaitForAssertion(() => Assert.Contains("rework", page.FindAll("tr").Single(r => r.TextContent.Contains(name)).TextContent));
        Assert.Equal("rework", (await InstanceAsync(admin, instance.Id)).CurrentStep);
        var rework = (await TasksAsync(admin, instance.Id, AppFixture.AdminEmail)).Single();
        // Rework is assigned to "initiator", and the admin started this instance, so it lands on
        // the admin's email.
        Assert.Equal(("Action required: rework", AppFixture.AdminEmail), (rework.Description, rework.AssignedTo));
    }

    [Fact]
    public async Task Approvers_resolve_to_people_roles_and_form_values()
    {
        var admin = await app.AdminClientAsync();
        // The tag keeps users, positions and departments unique to this run.
        var tag = Guid.NewGuid().ToString("N")[..8];
        async Task<UserDto> User(string name, object extra)
        {
            // Extra properties such as managerId are merged into the request body next to the
            // common email, password and names.
            var body = JsonSerializer.SerializeToNode(extra)!.AsObject();
            body["email"] = $"{name}.{tag}@company.example";
            (body["password"], body["firstName"], body["lastName"]) = ("Passw0rd", name, "Test");
            return (await (await admin.PostAsJsonAsync("api/users", body)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<UserDto>())!;
        }
        var boss = await User("boss", new { });
        var manager = await User("manager", new { managerId = boss.Id });
        // Manager chain: initiator → manager → boss, so "manager:1" resolves to manager and
        // "manager:2" resolves to boss.
        var initiator = await User("initiator", new { managerId = manager.Id });
        var buyer = await User("buyer", new { position = "Buyer " + tag });
        var member = await User("member", new { department = "Sales " + tag });
        (await admin.PostAsJsonAsync("api/definitions", new { type = "Department", name = "Audit " + tag, managerId = boss.Email })).EnsureSuccessStatusCode();
        // Without a type, no AssignmentType is set, and the node relies on the approver text
        // alone, as with "manager:1".
        NodeData Step(string id, string approver, string? type = null) =>
            Node(id, "Approval", approver, type is null ? null : new() { ["AssignmentType"] = type });
        // Each step is paired with the assignee it should resolve to. "var" reads the reviewer
        // form value, which is buyer's email at start.
        var steps = new[]
        {
            (Step("self", "initiator", "Initiator"), initiator.Email), (Step("m1", "manager:1"), manager.Email), (Step("m2", "manager:2", "SkipManager"), boss.Email),
            (Step("pos", "Buyer " + tag, "Position"), buyer.Email), (Step("dept", "Audit " + tag, "Department"), boss.Email),
            (Step("members", "Sales " + tag, "Department"), member.Email), (Step("var", "reviewer", "FormVariable"), buyer.Email),
            (Step("fixed", member.Email, "Fixed"), member.Email), (Step("role", "role:Admin", "Role"), "role:Admin"),
        };
        // Every step is linked straight from start, so all of them open at once as parallel tasks.
        var (definitionId, _) = await DefineAsync(admin, Graph(steps.Select(s => s.Item1), steps.Select(s => Link("start", s.Item1.Id)).ToArray()));
        // A separate client logs in as initiator, so the initiator and manager-based approvers
        // resolve from that user, not from the admin.
        var client = new HttpClient { BaseAddress = new Uri(app.ApiAddress) };
        var login = await client.PostAsJsonAsync("api/identity/login", new { initiator.Email, Password = "Passw0rd" });
        client.DefaultRequestHeaders.Authorization = new("Bearer", (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString());

        var instance = await StartAsync(client, definitionId, new { title = "t", reviewer = buyer.Email });

        foreach (var (node, assignee) in steps)
        {
            // A role assignee is not an email, so role tasks are looked up through the admin's
            // email.
            var task = (await TasksAsync(admin, instance.Id, assignee.StartsWith("role:") ? AppFixture.AdminEmail : assignee)).Single(t => t.NodeId == node.Id);
            // Parallel tasks carry a "[Parallel] " prefix before the usual description.
            Assert.Equal((assignee, "[Parallel] Action required: " + node.Id), (task.AssignedTo, task.Description));
        }
    }

    [Fact]
    public async Task Condition_follows_yes_or_no_by_the_variables()
    {
        var admin = await app.AdminClientAsync();
        // "Yes" is port 0 and "No" is port 1. The expression uses the start inputs amount and
        // title.
        var (definitionId, _) = await DefineAsync(admin, Graph(
            [Node("check", "Condition", null, new() { ["Expression"] = "amount > 1000 && title != 'x'" }, "Yes", "No"),
             Node("big", "Approval", "role:Admin"), Node("small", "Approval", "role:Admin")],
            Link("start", "check"), Link("check", "big", 0), Link("check", "small", 1)));

        // 2500 > 1000 and title "t" != 'x' give Yes, so the instance waits on "big". Amount 10
        // gives No and "small".
        Assert.Equal("big", (await StartAsync(admin, definitionId, new { title = "t", amount = 2500 })).CurrentStep);
        Assert.Equal("small", (await StartAsync(admin, definitionId, new { title = "t", amount = 10 })).CurrentStep);
        // Without amount, the expression cannot be evaluated, and the instance fails while on
        // "check".
        var failed = await StartAsync(admin, definitionId, new { title = "t" });
        Assert.Equal(("Failed", "check"), (failed.Status, failed.CurrentStep));
    }

    [Fact]
    public async Task Timer_waits_its_duration_then_moves_on()
    {
        var admin = await app.AdminClientAsync();
        var (definitionId, _) = await DefineAsync(admin, Graph(
            [Node("wait", "Timer", null, new() { ["Duration"] = "1s" }), Node("end", "End")], Link("start", "wait"), Link("wait", "end")));

        var instance = await StartAsync(admin, definitionId);

        // Right after start, the timer holds the instance at "wait".
        Assert.Equal(("Running", "wait"), (instance.Status, instance.CurrentStep));
        await Task.Delay(500);
        // After 500 ms the one-second timer has not yet fired.
        Assert.Equal("Running", (await InstanceAsync(admin, instance.Id)).Status);
        for (var i = 0; (await InstanceAsync(admin, instance.Id)).Status != "Completed"; i++)
        {
            // The poll allows 50 rounds of 100 ms, about five seconds beyond the first half
            // second, before failing.
            Assert.True(i < 50, "the timer did not fire");
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task Sub_workflow_waits_for_its_child_to_complete()
    {
        var admin = await app.AdminClientAsync();
        var (childId, childName) = await DefineAsync(admin, ApprovalGraph());
        var (parentId, _) = await DefineAsync(admin, Graph(
            [Node("child", "Sub-workflow", null, new() { ["WorkflowId"] = childId.ToString() }), Node("end", "End")], Link("start", "child"), Link("child", "end")));

        var parent = await StartAsync(admin, parentId, new { title = "from parent" });

        Assert.Equal(("Running", "child"), (parent.Status, parent.CurrentStep));
        // The child's approval task is found by the child definition's name. Its context carries
        // the parent's title, which shows the inputs were passed down.
        var task = (await admin.GetFromJsonAsync<List<UserTaskDto>>("api/user-tasks"))!.Single(t => t.DefinitionName == childName);
        Assert.Contains("from parent", task.ContextDataJson);
        (await admin.PostAsJsonAsync($"api/user-tasks/{task.Id}/complete", new { approved = true, outcome = "Onay" })).EnsureSuccessStatusCode();
        // Approving finishes the child, and that completion also completes the parent waiting on
        // "child".
        Assert.Equal(("Completed", "Completed"), ((await InstanceAsync(admin, task.WorkflowInstanceId)).Status, (await InstanceAsync(admin, parent.Id)).Status));
    }

    [Fact]
    public async Task Terminate_completes_the_instance_and_closes_its_open_tasks()
    {
        var admin = await app.AdminClientAsync();
        var (definitionId, _) = await DefineAsync(admin, Graph(
            [Node("approval", "Approval", "role:Admin"), Node("stop", "Terminate")], Link("start", "approval"), Link("start", "stop")));

        var instance = await StartAsync(admin, definitionId);

        // Terminate leaves the instance completed with no current step, and the approval task no
        // longer shows as open for the admin.
        Assert.Equal(("Completed", ""), (instance.Status, instance.CurrentStep));
        Assert.Empty(await TasksAsync(admin, instance.Id, AppFixture.AdminEmail));
    }

    [Fact]
    public async Task Completing_needs_the_assignee_and_a_pending_task()
    {
        var admin = await app.AdminClientAsync();
        var instance = await StartAsync(admin, (await DefineAsync(admin, Graph(
            [Node("other", "Approval", "someone@company.example"), Node("mine", "Approval", "role:Admin")], Link("start", "other"), Link("start", "mine")))).Id);
        var other = (await TasksAsync(admin, instance.Id, "someone@company.example")).Single().Id;
        var mine = (await TasksAsync(admin, instance.Id, AppFixture.AdminEmail)).Single().Id;

        // The admin tries to complete a task that belongs to someone else.
        var notMine = await admin.PostAsJsonAsync($"api/user-tasks/{other}/complete", new { approved = true });
        (await admin.PostAsJsonAsync($"api/user-tasks/{mine}/complete", new { approved = true })).EnsureSuccessStatusCode();
        // Completing the same task a second time, after it is no longer pending.
        var again = await admin.PostAsJsonAsync($"api/user-tasks/{mine}/complete", new { approved = true });

        // The refusal is 403 and names the actual assignee in plain text.
        Assert.Equal((403, "This task is assigned to someone@company.example."), ((int)notMine.StatusCode, await notMine.Content.ReadAsStringAsync()));
        // A task that is already completed answers 409.
        Assert.Equal(409, (int)again.StatusCode);
        // The other task is still open, so the instance keeps running on "other".
        Assert.Equal(("Running", "other"), ((await InstanceAsync(admin, instance.Id)).Status, (await InstanceAsync(admin, instance.Id)).CurrentStep));
    }
}
