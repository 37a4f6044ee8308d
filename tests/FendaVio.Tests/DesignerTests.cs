/*
 * Drives the workflow designer, the definitions list and the templates page through bUnit against
 * the API the AppCollection fixture starts, then checks what each page saved by reading it back
 * over HTTP as the admin. Each test gets its own signed-in context from SignedInAsync, renders a
 * page and acts on it through helpers that find and fire inside the renderer's dispatcher. It then
 * waits, with WaitForAssertionAsync for markup and navigation and with EventuallyAsync for API
 * state the page writes in the background. Node, SelectAsync and Diagram reach the diagram's model
 * directly, since bUnit cannot drag or click on a canvas.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Blazor.Diagrams.Core.Geometry;
using Blazor.Diagrams.Core.Models;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;
using FendaVio.UI.Components.Workflow;
using FendaVio.UI.Pages.Workflows;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace FendaVio.Tests;

[Collection(nameof(AppCollection))]
public class DesignerTests(AppFixture app)
{
    /// <summary>
    /// The JS setup is registered before anything renders, and its `_ =&gt; true` matches any
    /// argument, so every element the diagram measures gets the same 1000 by 800 box. SignInAsync
    /// asserts that LoginAsync returns null, so a failed login fails the test here rather than on
    /// some later page.
    /// </summary>
    private async Task<BunitContext> SignedInAsync()
    {
        var context = app.CreateContext();
        // The diagram measures its canvas and ports through JS; bUnit has no layout, so every box is the same.
        context.JSInterop.Setup<Rectangle>("ZBlazorDiagrams.getBoundingClientRect", _ => true).SetResult(new Rectangle(0, 0, 1000, 800));
        await app.SignInAsync(context);
        return context;
    }

    /// <summary>
    /// The page counts as loaded once the Start palette button is enabled. With an id, it also
    /// waits until at least one node is drawn, so a reload is not read while the design is still
    /// loading. A saved graph with no nodes would time out here, so tests that open one render the
    /// page directly.
    /// </summary>
    private static async Task<IRenderedComponent<WorkflowDesign>> OpenDesignerAsync(BunitContext context, Guid? id = null)
    {
        var page = context.Render<WorkflowDesign>(p => p.Add(x => x.WorkflowId, id));
        await page.WaitForAssertionAsync(() => Assert.False(page.Find("button[data-node-type=Start]").HasAttribute("disabled")));
        if (id != null) await page.WaitForAssertionAsync(() => Assert.NotEmpty(page.FindAll(".diagram-node")));
        return page;
    }

    /// <summary>
    /// Reads the live diagram model from the WorkflowDesigner component instance rather than from
    /// the markup.
    /// </summary>
    private static Blazor.Diagrams.BlazorDiagram Diagram(IRenderedComponent<WorkflowDesign> page) => page.FindComponent<WorkflowDesigner>().Instance.Diagram;

    /// <summary>
    /// Takes the first node of the type; the tests add at most one node of each type, so the type
    /// identifies the node.
    /// </summary>
    private static WorkflowNodeModel Node(IRenderedComponent<WorkflowDesign> page, string type) =>
        Diagram(page).Nodes.OfType<WorkflowNodeModel>().First(n => n.NodeType == type);

    /// <summary>
    /// The true argument unselects any other model, so only this node's properties are shown. The
    /// wait holds once any text field appears in the properties panel.
    /// </summary>
    private static async Task SelectAsync(IRenderedComponent<WorkflowDesign> page, string type)
    {
        await page.InvokeAsync(() => Diagram(page).SelectModel(Node(page, type), true));
        await page.WaitForAssertionAsync(() => Assert.NotEmpty(page.FindComponents<MudTextField<string>>()));
    }

    /// <summary>
    /// First field whose label matches exactly; if there is none, First throws and the test fails.
    /// </summary>
    private static IRenderedComponent<MudTextField<string>> Field(IRenderedComponent<WorkflowDesign> page, string label) =>
        page.FindComponents<MudTextField<string>>().First(f => f.Instance.Label == label);

    // Finding and firing in one dispatcher turn: the diagram re-renders on its own between test steps.
    private static Task ClickAsync(IRenderedComponent<WorkflowDesign> page, string selector, string text) =>
        page.InvokeAsync(() => page.FindAll(selector).First(b => b.TextContent.Trim() == text).Click());

    /// <summary>
    /// The definition's DefinitionJson is parsed as GraphData; the DTO is returned as well for its
    /// description, root and version.
    /// </summary>
    private async Task<(WorkflowDefinitionDto Definition, GraphData Graph)> ReadAsync(HttpClient api, Guid id)
    {
        var definition = (await api.GetFromJsonAsync<WorkflowDefinitionDto>($"api/workflow-definitions/{id}"))!;
        return (definition, JsonSerializer.Deserialize<GraphData>(definition.DefinitionJson)!);
    }

    // Retries an assertion that reads the API until it holds (the page saves in the background).
    private static async Task EventuallyAsync(Func<Task> assertion)
    {
        // Attempts 0 to 49 that fail an assertion wait 200 ms and retry, about 10 s in all. On
        // attempt 50 the filter is false, so that failure propagates. Only XunitException is
        // retried; HTTP or JSON errors fail at once.
        for (var i = 0; ; i++)
        {
            try { await assertion(); return; }
            catch (Xunit.Sdk.XunitException) when (i < 50) { await Task.Delay(200); }
        }
    }

    /// <summary>
    /// Changing the rendered input or textarea (a multi-line field renders a textarea) fires the
    /// field's change binding, as a user's edit would.
    /// </summary>
    private static Task SetAsync(IRenderedComponent<WorkflowDesign> page, string label, string value) =>
        page.InvokeAsync(() => Field(page, label).Find("input, textarea").Change(value));

    /// <summary>
    /// Takes the last path segment and drops any query, so
    /// ".../workflows/design/{id}?readonly=true" yields the id; a segment that is not a Guid throws
    /// FormatException.
    /// </summary>
    private static Guid IdIn(NavigationManager navigation) => Guid.Parse(navigation.Uri.Split('/').Last().Split('?')[0]);

    [Fact]
    public async Task Designer_saves_a_new_workflow_and_edits_survive_a_reload_and_a_second_save()
    {
        await using var context = await SignedInAsync();
        var navigation = context.Services.GetRequiredService<NavigationManager>();
        var page = await OpenDesignerAsync(context);
        // Clicks each palette button once, each in its own dispatcher turn, adding five nodes.
        foreach (var type in new[] { "Start", "Approval", "Timer", "HTTP Request", "End" })
            await page.InvokeAsync(() => page.Find($"button[data-node-type=\"{type}\"]").Click());
        // The link is added to the model directly, and the final Assert.Single on links checks
        // that it survives both saves.
        await page.InvokeAsync(() => Diagram(page).Links.Add(new LinkModel(Node(page, "Start").Ports[0], Node(page, "Approval").Ports[0])));
        await page.InvokeAsync(() => page.Find("input[placeholder='Workflow name']").Change("Travel request"));
        await page.InvokeAsync(() => page.Find("input[placeholder='Add a description...']").Change("Trips abroad"));

        await SelectAsync(page, "Approval");
        // The SLA is set to 45 here and cleared after the reload. The last check then requires the
        // SlaMinutes key to be absent, so an emptied field must drop the property rather than save
        // an empty string.
        await SetAsync(page, "SLA (minutes)", "45");
        await SelectAsync(page, "Timer");
        await SetAsync(page, "Wait duration", "2h");
        await SelectAsync(page, "HTTP Request");
        await SetAsync(page, "URL", "https://travel.example/book");
        await ClickAsync(page, "header button", "Save");
        // Saving a new workflow moves the page to its own design URL, ending in the 36-character
        // Guid the regex requires.
        await page.WaitForAssertionAsync(() => Assert.Matches("/workflows/design/[0-9a-f-]{36}$", navigation.Uri));
        var id = IdIn(navigation);

        // Reload: the page reads the saved design back; then change some values and save over it.
        var reloaded = await OpenDesignerAsync(context, id);
        // Waits for the saved description to load before selecting nodes, so the edits apply to
        // the loaded design.
        await reloaded.WaitForAssertionAsync(() => Assert.Equal("Trips abroad", reloaded.Find("input[placeholder='Add a description...']").GetAttribute("value")));
        await SelectAsync(reloaded, "Timer");
        Assert.Equal("2h", Field(reloaded, "Wait duration").Instance.Value);
        await SetAsync(reloaded, "Wait duration", "3h");
        await SelectAsync(reloaded, "Approval");
        await SetAsync(reloaded, "SLA (minutes)", "");
        await SelectAsync(reloaded, "HTTP Request");
        await SetAsync(reloaded, "URL", "https://travel.example/v2/book");
        await ClickAsync(reloaded, "header button", "Save");

        // Reads through a separate admin HttpClient, so the checks see what the server stored, not
        // the page's state.
        var api = await app.AdminClientAsync();
        await EventuallyAsync(async () =>
        {
            var (definition, graph) = await ReadAsync(api, id);
            Assert.Equal("Trips abroad", definition.Description);
            // Node properties come back as JSON values, hence ToString before comparing with the
            // text that was typed.
            Assert.Equal("3h", graph.Nodes.Single(n => n.Type == "Timer").Properties!["Duration"].ToString());
            Assert.Equal("https://travel.example/v2/book", graph.Nodes.Single(n => n.Type == "HTTP Request").Properties!["Url"].ToString());
            // A null Properties counts as the key being absent.
            Assert.False(graph.Nodes.Single(n => n.Type == "Approval").Properties?.ContainsKey("SlaMinutes") ?? false);
            Assert.Single(graph.Links);
        });
    }

    [Fact]
    public async Task Saving_a_new_workflow_the_server_refuses_says_why_and_stays()
    {
        await using var context = await SignedInAsync();
        var navigation = context.Services.GetRequiredService<NavigationManager>();
        var page = await OpenDesignerAsync(context);
        var start = navigation.Uri;
        // An empty name is refused by the server, and the snackbar must carry the page's prefix
        // followed by the server's reason.
        await page.InvokeAsync(() => page.Find("input[placeholder='Workflow name']").Change(""));
        await ClickAsync(page, "header button", "Save");

        // Asserting that the URI is unchanged shows the page did not navigate as a successful save
        // would.
        page.WaitForAssertion(() => Assert.Contains(context.Services.GetRequiredService<ISnackbar>().ShownSnackbars,
            s => s.Message == "The workflow could not be saved: Name is required."));
        Assert.Equal(start, navigation.Uri);
    }

    [Fact]
    public async Task New_version_saves_a_copy_under_the_same_root_and_opens_it()
    {
        var api = await app.AdminClientAsync();
        var first = await (await api.PostAsJsonAsync("api/workflow-definitions",
            new CreateWorkflowDefinitionRequest { Name = "Expense claim", DefinitionJson = JsonSerializer.Serialize(new GraphData()) })).Content.ReadFromJsonAsync<Guid>();
        await using var context = await SignedInAsync();
        var navigation = context.Services.GetRequiredService<NavigationManager>();
        // Rendered directly rather than through OpenDesignerAsync, because the saved graph has no
        // nodes to wait for.
        var page = context.Render<WorkflowDesign>(p => p.Add(x => x.WorkflowId, first));
        await page.WaitForAssertionAsync(() => Assert.Equal("Expense claim", page.Find("input[placeholder='Workflow name']").GetAttribute("value")));
        await page.InvokeAsync(() => page.Find("button[data-node-type=End]").Click());

        await ClickAsync(page, "header button", "New version");

        await page.WaitForAssertionAsync(() => Assert.NotEqual(first, IdIn(navigation)));
        var (version, graph) = await ReadAsync(api, IdIn(navigation));
        // The copy must sit under the first definition's root as version 2. The single node is the
        // End node added just before, so unsaved edits carry into the new version.
        Assert.Equal((first, 2), (version.RootId!.Value, version.Version));
        Assert.Single(graph.Nodes);
    }

    [Fact]
    public async Task Saving_a_definition_that_instances_use_offers_and_saves_a_new_version_instead()
    {
        var graph = new GraphData
        {
            Nodes =
            {
                new NodeData { Id = "s", Title = "Start", Type = "Start", Ports = new() { new PortData { Id = "s1", Alignment = "Right" } } },
                new NodeData { Id = "e", Title = "End", Type = "End", X = 300, Ports = new() { new PortData { Id = "e1", Alignment = "Left" } } },
            },
            Links = { new LinkData { SourceId = "s", SourcePortId = "s1", TargetId = "e", TargetPortId = "e1" } },
        };
        var api = await app.AdminClientAsync();
        // Starting an instance of the definition puts it in use before the designer opens it.
        var id = await (await api.PostAsJsonAsync("api/workflow-definitions",
            new CreateWorkflowDefinitionRequest { Name = "Used", DefinitionJson = JsonSerializer.Serialize(graph) })).Content.ReadFromJsonAsync<Guid>();
        (await api.PostAsJsonAsync("api/workflow-instances", new StartWorkflowRequest { DefinitionId = id, Inputs = new() })).EnsureSuccessStatusCode();
        await using var context = await SignedInAsync();
        var navigation = context.Services.GetRequiredService<NavigationManager>();
        // The dialog provider is rendered before the page so the in-use dialog has somewhere to
        // appear.
        var dialogs = context.Render<MudDialogProvider>();
        var page = await OpenDesignerAsync(context, id);
        await page.InvokeAsync(() => page.Find("button[data-node-type=Timer]").Click());

        await ClickAsync(page, "header button", "Save");
        await dialogs.WaitForAssertionAsync(() => Assert.Contains("Workflow in use", dialogs.Markup));
        await dialogs.InvokeAsync(() => dialogs.FindAll("button").First(b => b.TextContent.Trim() == "Save as new version").Click());

        await page.WaitForAssertionAsync(() => Assert.NotEqual(id, IdIn(navigation)));
        var (version, saved) = await ReadAsync(api, IdIn(navigation));
        // Three nodes means the Timer added on the page went into the new version, not into the
        // version in use.
        Assert.Equal((id, 2, 3), (version.RootId!.Value, version.Version, saved.Nodes.Count));
        Assert.Equal(2, (await ReadAsync(api, id)).Graph.Nodes.Count);   // the version in use is left as it was
    }

    [Fact]
    public async Task An_old_version_opened_with_readonly_cannot_be_edited_or_saved()
    {
        var api = await app.AdminClientAsync();
        var id = await (await api.PostAsJsonAsync("api/workflow-definitions",
            new CreateWorkflowDefinitionRequest { Name = "Archived", DefinitionJson = JsonSerializer.Serialize(new GraphData()) })).Content.ReadFromJsonAsync<Guid>();
        await using var context = await SignedInAsync();
        // Navigating first puts readonly=true in the URI before the page initialises and reads it.
        context.Services.GetRequiredService<NavigationManager>().NavigateTo($"/workflows/design/{id}?readonly=true");

        var page = context.Render<WorkflowDesign>(p => p.Add(x => x.WorkflowId, id));

        await page.WaitForAssertionAsync(() => Assert.Equal("Archived", page.Find("input[placeholder='Workflow name']").GetAttribute("value")));
        // Both header actions and every palette button must be disabled, and the designer itself
        // must be in read-only mode.
        Assert.All(page.FindAll("header button").Where(b => b.TextContent.Trim() is "Save" or "New version"), b => Assert.True(b.HasAttribute("disabled")));
        Assert.All(page.FindAll("button[data-node-type]"), b => Assert.True(b.HasAttribute("disabled")));
        Assert.True(page.FindComponent<WorkflowDesigner>().Instance.ReadOnly);
    }

    [Fact]
    public async Task Script_validation_shows_the_parse_error_then_accepts_the_mended_script()
    {
        await using var context = await SignedInAsync();
        var page = await OpenDesignerAsync(context);
        await page.InvokeAsync(() => page.Find("button[data-node-type=\"User Task\"]").Click());
        await SelectAsync(page, "User Task");

        // The incomplete assignment must fail to parse, and the error text appears in the last
        // aside on the page.
        await SetAsync(page, "Script before the step", "var total = ;");
        await ClickAsync(page, "aside button", "Validate");
        await page.WaitForAssertionAsync(() => Assert.Contains("Unexpected token", page.FindAll("aside").Last().TextContent));

        // The same field is mended, and validating again must report the script as valid.
        await SetAsync(page, "Script before the step", "var total = amount * 2;");
        await ClickAsync(page, "aside button", "Validate");
        await page.WaitForAssertionAsync(() => Assert.Contains("Script is valid", page.FindAll("aside").Last().TextContent));
    }

    [Fact]
    public async Task Loading_and_saving_keep_ports_by_position_labels_colours_groups_and_scripts()
    {
        // The Condition node's third port ("no") carries the only link. Stop has no ports and Form
        // has none either, so the save must rebuild ports and links by position and node type.
        var graph = new GraphData
        {
            Nodes =
            {
                new NodeData
                {
                    Id = "check", Title = "Check", Type = "Condition", X = 100, Y = 100, PreScript = "var limit = 1000;",
                    Properties = new() { ["Expression"] = "amount > limit" },
                    Ports = new() { new PortData { Id = "in", Alignment = "Left" }, new PortData { Id = "yes", Alignment = "Right", Label = "Yes" }, new PortData { Id = "no", Alignment = "Right", Label = "No" } },
                },
                new NodeData { Id = "stop", Title = "Stop", Type = "Terminate", X = 400, Y = 200 },
                new NodeData { Id = "form", Title = "Request", Type = "Form", X = 100, Y = 300 },
            },
            Links = { new LinkData { SourceId = "check", SourcePortId = "no", TargetId = "stop", Label = "No", Color = "#f44336" } },
            Groups = { new GroupData { Id = "g", Title = "Checks", Color = "#10b981", ChildNodeIds = { "check", "stop" } } },
        };
        var api = await app.AdminClientAsync();
        var id = await (await api.PostAsJsonAsync("api/workflow-definitions",
            new CreateWorkflowDefinitionRequest { Name = "Rules", DefinitionJson = JsonSerializer.Serialize(graph) })).Content.ReadFromJsonAsync<Guid>();
        await using var context = await SignedInAsync();
        var page = await OpenDesignerAsync(context, id);

        // Saved without edits, so every difference the checks find comes from the load and save
        // round trip.
        await ClickAsync(page, "header button", "Save");

        await EventuallyAsync(async () =>
        {
            var (_, saved) = await ReadAsync(api, id);
            var check = saved.Nodes.Single(n => n.Id == "check");
            // Ports keep their order, alignment and labels, though they get new ids. The link must
            // point at the third port's new id and keep its label and colour.
            Assert.Equal(new[] { "Left:", "Right:Yes", "Right:No" }, check.Ports!.Select(p => $"{p.Alignment}:{p.Label}"));
            Assert.NotEqual("no", check.Ports![2].Id);   // ports get new ids; the link follows the port's position
            var link = Assert.Single(saved.Links);
            Assert.Equal((check.Ports[2].Id, "No", "#f44336"), (link.SourcePortId, link.Label, link.Color));
            // Stop comes back with a left and a right port while Form still has none, so the port
            // set depends on the node type.
            Assert.Equal(new[] { "Left", "Right" }, saved.Nodes.Single(n => n.Id == "stop").Ports!.Select(p => p.Alignment));
            Assert.Empty(saved.Nodes.Single(n => n.Id == "form").Ports!);
            // The pre-script is kept both on the node and in its properties, alongside the
            // expression.
            Assert.Equal(("var limit = 1000;", "var limit = 1000;", "amount > limit"),
                (check.PreScript, check.Properties!["PreScript"].ToString(), check.Properties["Expression"].ToString()));
            var group = Assert.Single(saved.Groups);
            Assert.Equal(("Checks", "#10b981", 2), (group.Title, group.Color, group.ChildNodeIds.Count));
        });
    }

    [Fact]
    public async Task Definitions_list_groups_versions_searches_and_toggles_active_after_confirming()
    {
        var api = await app.AdminClientAsync();
        // Two versions under one root: the second, posted to the root's versions endpoint, becomes
        // v2 and is the one called latest.
        var root = await (await api.PostAsJsonAsync("api/workflow-definitions",
            new CreateWorkflowDefinitionRequest { Name = "Leave request", Description = "Annual leave", DefinitionJson = "{}" })).Content.ReadFromJsonAsync<Guid>();
        var latest = await (await api.PostAsJsonAsync($"api/workflow-definitions/{root}/versions",
            new CreateWorkflowDefinitionRequest { Name = "Leave request", Description = "Annual leave", DefinitionJson = "{}" })).Content.ReadFromJsonAsync<Guid>();
        await using var context = await SignedInAsync();
        var dialogs = context.Render<MudDialogProvider>();
        var page = context.Render<DefinitionList>();
        await page.WaitForAssertionAsync(() => Assert.Contains("Leave request", page.Markup));

        await page.InvokeAsync(() => page.Find("input[placeholder^='Search name']").Input("leave"));
        // The search leaves one row, showing v2, so versions are grouped under their latest.
        await page.WaitForAssertionAsync(() => Assert.Contains("v2", Assert.Single(page.FindAll("table > tbody > tr")).TextContent));
        // The row's history button must link to the root version opened read-only.
        await page.InvokeAsync(() => page.Find("table > tbody > tr button").Click());   // the history of older versions
        Assert.Contains($"/workflows/design/{root}?readonly=true", page.Markup);

        // Clicking the status cell opens a confirmation, and its last button confirms. Latest then
        // turns inactive on the server, and the row shows Passive.
        await page.InvokeAsync(() => page.Find("table > tbody > tr div.cursor-pointer").Click());
        await dialogs.WaitForAssertionAsync(() => Assert.NotEmpty(dialogs.FindAll("button")));
        await dialogs.InvokeAsync(() => dialogs.FindAll("button").Last().Click());

        await EventuallyAsync(async () =>
            Assert.False((await api.GetFromJsonAsync<WorkflowDefinitionDto>($"api/workflow-definitions/{latest}"))!.IsActive));
        await page.WaitForAssertionAsync(() => Assert.Contains("Passive", page.Find("table > tbody > tr").TextContent));
    }

    [Fact]
    public async Task Templates_create_a_workflow_and_only_templates_of_users_can_be_deleted()
    {
        var api = await app.AdminClientAsync();
        // Creates a public template so there is one the admin may delete beside the built-in ones.
        await api.PostAsJsonAsync("api/templates", new WorkflowTemplateDto { Name = "Onboarding", Category = "HR", DefinitionJson = "{}", IsPublic = true });
        await using var context = await SignedInAsync();
        var dialogs = context.Render<MudDialogProvider>();
        var page = context.Render<Templates>();
        await page.WaitForAssertionAsync(() => Assert.Contains("Onboarding", page.Markup));
        // Finds a card by its exact heading; Single throws if the name is missing or repeated.
        var card = (string name) => page.FindAll("div.group").Single(c => c.QuerySelector("h3")!.TextContent == name);
        // The built-in Simple approval template shows no delete button.
        Assert.Null(card("Simple approval").QuerySelector("button[title='Delete template']"));

        var navigation = context.Services.GetRequiredService<NavigationManager>();
        // The page starts at /templates so the later move to the base URI shows that creating from
        // a template went home.
        navigation.NavigateTo("/templates");
        // The card's last button creates a workflow from the template, saved as the template's
        // name with " (copy)" added.
        await page.InvokeAsync(() => card("Simple approval").QuerySelectorAll("button").Last().Click());
        await page.WaitForAssertionAsync(() => Assert.Equal(navigation.BaseUri, navigation.Uri));   // the page goes home when created
        Assert.Contains(await api.GetFromJsonAsync<List<WorkflowDefinitionDto>>("api/workflow-definitions"), d => d.Name == "Simple approval (copy)");

        // Deleting asks for confirmation; after "Delete" the card leaves the page, and the
        // template is gone from the API.
        await page.InvokeAsync(() => card("Onboarding").QuerySelector("button[title='Delete template']")!.Click());
        await dialogs.WaitForAssertionAsync(() => Assert.NotEmpty(dialogs.FindAll("button")));
        await dialogs.InvokeAsync(() => dialogs.FindAll("button").First(b => b.TextContent.Trim() == "Delete").Click());
        await page.WaitForAssertionAsync(() => Assert.DoesNotContain("Onboarding", page.Markup));
        Assert.DoesNotContain(await api.GetFromJsonAsync<List<WorkflowTemplateDto>>("api/templates"), t => t.Name == "Onboarding");
    }
}
