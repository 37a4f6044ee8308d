/*
 * Integration tests for custom and built-in reports. Helpers build all data through the API:
 * MemberAsync makes a user in a role together with a client logged in as them, DefinitionAsync
 * makes a start-form, approval and end workflow, StartAsync and DecideAsync start and decide
 * instances, and DecidedSetAsync combines them into four instances with known outcomes. Tests then
 * render report pages in a signed-in context and read table cells, select values and JS interop
 * calls, checking the same data through the report endpoints. Click waits for a matching button
 * before clicking, since pages add their buttons only after loading.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using AngleSharp.Dom;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;
using FendaVio.UI.Pages.Reports;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace FendaVio.Tests;

/// <summary>Custom reports (designer, viewer, sharing) and the statistics, user performance, SLA and details reports.</summary>
[Collection(nameof(AppCollection))]
public class ReportsTests(AppFixture app)
{
    /// <summary>Clicks the button whose text ends with `text` (after its icon's name) or whose title is `text`.</summary>
    private static void Click(IRenderedComponent<IComponent> host, string text)
    {
        // Matching on the end of the trimmed text skips the icon name that comes before the label.
        bool Match(IElement b) => b.TextContent.Trim().EndsWith(text) || b.GetAttribute("title") == text;
        // Waits until a matching button exists, then clicks the first one.
        host.WaitForState(() => host.FindAll("button").Any(Match));
        host.FindAll("button").First(Match).Click();
    }

    /// <summary>A new user of the demo tenant with the given role, and an HttpClient signed in as them.</summary>
    private async Task<(string Email, HttpClient Client)> MemberAsync(HttpClient admin, string role)
    {
        // A random Guid gives each call a new, unique email.
        var email = $"r{Guid.NewGuid():N}@company.example";
        (await admin.PostAsJsonAsync("api/users", new { email, password = "Passw0rd", firstName = "Rita", lastName = "Report" })).EnsureSuccessStatusCode();
        // Unlike the user creation and the role assignment, the role creation result is not
        // checked; DecidedSetAsync asks for "Approvers" in more than one test.
        await admin.PostAsJsonAsync("api/roles", new { name = role });
        (await admin.PostAsJsonAsync($"api/roles/{role}/users", new { email })).EnsureSuccessStatusCode();
        var client = new HttpClient { BaseAddress = new Uri(app.ApiAddress) };
        var login = await client.PostAsJsonAsync("api/identity/login", new { email, password = "Passw0rd" });
        // The login response's "token" value becomes this client's bearer token.
        client.DefaultRequestHeaders.Authorization = new("Bearer", (await login.Content.ReadFromJsonAsync<Dictionary<string, object>>())!["token"].ToString());
        return (email, client);
    }

    /// <summary>
    /// Dataset report with two selected fields, enough for the list, sharing and execute calls.
    /// </summary>
    private static async Task<CustomReportDto> CreateReportAsync(HttpClient client, string name) =>
        (await (await client.PostAsJsonAsync("api/customreports", new CreateCustomReportRequest
        {
            Name = name, DataSourceType = ReportDataSourceType.Dataset, SelectedFieldsJson = "[\"Id\",\"CreatedAt\"]",
        })).Content.ReadFromJsonAsync<CustomReportDto>())!;

    /// <summary>A new workflow: a start form with `amount`, one approval for `approver`, Onay/Red to End.</summary>
    private static async Task<(Guid Id, string Name)> DefinitionAsync(HttpClient admin, string approver)
    {
        var name = "Purchase " + Guid.NewGuid().ToString("N")[..8];
        // The start node's FormFields define the amount field labelled "Amount", which the
        // designer later offers as "Form: Amount". The two approve→end links are labelled "Onay"
        // and "Red", the outcomes DecideAsync sends.
        var graph = new GraphData
        {
            Nodes =
            {
                new NodeData { Id = "start", Title = "Start", Type = "Start", Properties = new() { ["FormFields"] = "[{\"Name\":\"amount\",\"Label\":\"Amount\"}]" } },
                new NodeData { Id = "approve", Title = "Manager approval", Type = "Approval", Approver = approver },
                new NodeData { Id = "end", Title = "End", Type = "End" },
            },
            Links =
            {
                new LinkData { SourceId = "start", TargetId = "approve" },
                new LinkData { SourceId = "approve", TargetId = "end", Label = "Onay" },
                new LinkData { SourceId = "approve", TargetId = "end", Label = "Red" },
            },
        };
        var response = await admin.PostAsJsonAsync("api/workflow-definitions", new { name, definitionJson = JsonSerializer.Serialize(graph) });
        return (await response.Content.ReadFromJsonAsync<Guid>(), name);
    }

    private static async Task<Guid> StartAsync(HttpClient client, Guid definitionId, int amount)
    {
        var response = await client.PostAsJsonAsync("api/workflow-instances", new StartWorkflowRequest { DefinitionId = definitionId, Inputs = new() { ["amount"] = amount } });
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("instanceId").GetGuid();
    }

    /// <summary>The approver decides the pending task of the instance.</summary>
    private static async Task DecideAsync(HttpClient approver, Guid instanceId, bool approve)
    {
        // Exactly one pending task of that instance must be in the approver's list.
        var task = (await approver.GetFromJsonAsync<List<UserTaskDto>>("api/user-tasks"))!.Single(t => t.WorkflowInstanceId == instanceId);
        (await approver.PostAsJsonAsync($"api/user-tasks/{task.Id}/complete", new TaskCompletionRequest { Approved = approve, Outcome = approve ? "Onay" : "Red" })).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task Designer_saves_a_workflow_report_that_the_viewer_runs()
    {
        var (context, dialogs) = await app.SignedInContextAsync();
        await using var _ = context;
        var admin = await app.AdminClientAsync();
        var (definitionId, _) = await DefinitionAsync(admin, AppFixture.AdminEmail);
        await StartAsync(admin, definitionId, 1500);
        var name = "Amounts " + Guid.NewGuid().ToString("N")[..6];

        var designer = context.Render<ReportDesigner>();
        designer.WaitForElement("#wfDefinitionSelect");
        // Sets the workflow through the select's ValueChanged callback, run on the renderer's
        // dispatcher with InvokeAsync, instead of driving the dropdown.
        await designer.InvokeAsync(() => designer.FindComponent<MudSelect<Guid?>>().Instance.ValueChanged.InvokeAsync(definitionId));
        designer.WaitForState(() => designer.FindAll("button").Any(b => b.TextContent.Contains("Form: Amount"))); // loaded
        // Fields are clicked in this order and are saved as StartedAt, Status, Form.amount.
        foreach (var field in new[] { "Başlangıç Tarihi", "Status", "Form: Amount" }) Click(designer, field);
        designer.FindComponents<MudTextField<string>>().First(f => f.Instance.Label == "Report Name").Find("input").Change(name);
        Click(designer, "Kaydet");
        var navigation = context.Services.GetRequiredService<NavigationManager>();
        // Saving returns to the custom reports list.
        designer.WaitForAssertion(() => Assert.EndsWith("/reports/custom", navigation.Uri));

        var reports = await admin.GetFromJsonAsync<List<CustomReportDto>>("api/customreports");
        var report = reports!.Single(r => r.Name == name);
        // The saved report keeps the field keys in click order and the chosen workflow definition.
        Assert.Equal(("[\"StartedAt\",\"Status\",\"Form.amount\"]", definitionId), (report.SelectedFieldsJson, report.WorkflowDefinitionId));
        var viewer = context.Render<ReportViewer>(p => p.Add(v => v.Id, report.Id));
        // The first cell (the start time, which differs on every run) is skipped; the rest are the
        // status and the amount 1500.
        viewer.WaitForAssertion(() => Assert.Equal(new[] { "Aktif", "1500" }, viewer.FindAll("tbody tr td").Skip(1).Select(c => c.TextContent.Trim())));
    }

    [Fact]
    public async Task Viewer_and_designer_leave_a_report_that_cannot_be_loaded_for_the_list_and_say_why()
    {
        var (context, _) = await app.SignedInContextAsync();
        await using var __ = context;
        var navigation = context.Services.GetRequiredService<NavigationManager>();
        var snackbar = context.Services.GetRequiredService<ISnackbar>();

        // An unknown id makes the viewer go back to the list and show a snackbar that mentions
        // 404.
        var viewer = context.Render<ReportViewer>(p => p.Add(v => v.Id, Guid.NewGuid()));
        viewer.WaitForAssertion(() => Assert.EndsWith("/reports/custom", navigation.Uri));
        Assert.Contains(snackbar.ShownSnackbars, s => s.Message!.Contains("404"));
        // Moving away first means only the designer's own redirect can make the URI end with
        // "/reports/custom" again.
        navigation.NavigateTo("/reports/designer");
        var designer = context.Render<ReportDesigner>(p => p.Add(v => v.Id, Guid.NewGuid()));
        designer.WaitForAssertion(() => Assert.EndsWith("/reports/custom", navigation.Uri));
    }

    [Fact]
    public async Task Sharing_a_report_with_a_role_lists_it_for_members_who_cannot_delete_it()
    {
        var (context, dialogs) = await app.SignedInContextAsync();
        await using var _ = context;
        var admin = await app.AdminClientAsync();
        var (_, member) = await MemberAsync(admin, "Controllers");
        var report = await CreateReportAsync(admin, "Shared " + Guid.NewGuid().ToString("N")[..6]);
        // The report is published but shared with another user only, so the new member cannot see
        // it yet.
        await admin.PutAsJsonAsync($"api/customreports/{report.Id}/permissions?isPublished=true",
            new[] { new CustomReportPermissionDto { AccessType = ReportAccessType.User, TargetId = "nobody@company.example" } });
        Assert.DoesNotContain((await member.GetFromJsonAsync<List<CustomReportDto>>("api/customreports"))!, r => r.Id == report.Id);

        var page = context.Render<CustomReportsList>();
        // Clicking inside the assertion retries until the report's card and its Share button have
        // rendered.
        page.WaitForAssertion(() => page.FindAll("h3").Single(h => h.TextContent == report.Name)
            .Closest(".group")!.QuerySelector("button[title=Share]")!.Click());
        Click(dialogs, "close"); // the dialog loaded the published switch and the user row: remove the row
        // Adds a role row for "Controllers" and saves; the dialog closing marks the end of the
        // save.
        dialogs.Find("input[placeholder='Rol Adı veya ID']").Change("Controllers");
        Click(dialogs, "add");
        Click(dialogs, "Kaydet");
        dialogs.WaitForAssertion(() => Assert.Empty(dialogs.FindAll(".mud-dialog")));

        // The member now sees the report through the role.
        Assert.Contains((await member.GetFromJsonAsync<List<CustomReportDto>>("api/customreports"))!, r => r.Id == report.Id);
        var rows = await admin.GetFromJsonAsync<List<CustomReportPermissionDto>>($"api/customreports/{report.Id}/permissions");
        // Only the role row is left after the user row was removed.
        Assert.Equal((ReportAccessType.Role, "Controllers"), (Assert.Single(rows!).AccessType, rows![0].TargetId));
        // A member reached through a share can run the report but not delete it.
        Assert.Equal(HttpStatusCode.Forbidden, (await member.DeleteAsync($"api/customreports/{report.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await member.PostAsJsonAsync($"api/customreports/{report.Id}/execute", new { })).StatusCode);
    }

    /// <summary>Three instances the approver decides (two approved, one rejected) and one left running.</summary>
    private async Task<(string Workflow, string Approver)> DecidedSetAsync(HttpClient admin)
    {
        // A new member in "Approvers" becomes the workflow's approver, so the counts below belong
        // to this user only.
        var (approver, client) = await MemberAsync(admin, "Approvers");
        var (definitionId, workflow) = await DefinitionAsync(admin, approver);
        var ids = new List<Guid>();
        // Four instances with amounts 100 to 400; the fourth is never decided and stays running.
        foreach (var amount in new[] { 100, 200, 300, 400 }) ids.Add(await StartAsync(admin, definitionId, amount));
        await DecideAsync(client, ids[0], true);
        await Task.Delay(1500); // the later decisions wait longer
        await DecideAsync(client, ids[1], true);
        await DecideAsync(client, ids[2], false);
        return (workflow, approver);
    }

    [Fact]
    public async Task Statistics_and_user_performance_count_the_decided_instances()
    {
        var (context, _) = await app.SignedInContextAsync();
        await using var _c = context;
        var (workflow, approver) = await DecidedSetAsync(await app.AdminClientAsync());

        var dashboard = context.Render<FendaVio.UI.Pages.Reports.Dashboard>();
        // Four instances, three of them decided, and the 3-of-4 ratio shown as "%75".
        dashboard.WaitForAssertion(() => Assert.Equal(new[] { workflow, "4", "3", "%75" },
            dashboard.FindAll("tr").Single(r => r.TextContent.Contains(workflow)).QuerySelectorAll("td").Take(4).Select(c => c.TextContent.Trim())));
        var users = context.Render<UserPerformance>();
        // The member's full name and email, then three decisions: two approvals and one rejection.
        users.WaitForAssertion(() => Assert.Equal(new[] { "Rita Report", approver, "3", "2", "1" },
            users.FindAll("tr").Single(r => r.TextContent.Contains(approver)).QuerySelectorAll("td").Take(5).Select(c => c.TextContent.Trim())));
    }

    [Fact]
    public async Task Sla_averages_the_times_tasks_stayed_open_per_step()
    {
        var admin = await app.AdminClientAsync();
        var (workflow, _) = await DecidedSetAsync(admin);

        var step = (await admin.GetFromJsonAsync<List<SlaReportDto>>("api/reports/sla"))!.Single(s => s.WorkflowName == workflow);
        // Only the three decided tasks are counted for the single approval step.
        Assert.Equal(("Manager approval", 3), (step.StepName, step.SampleCount));
        // The tasks decided after the 1.5 s delay stayed open at least 1.5 / 3600 ≈ 0.00042 hours,
        // and the first one was decided sooner, so min < average < max holds strictly.
        Assert.True(step.MaxDurationHours >= 1.5 / 3600 && step.MinDurationHours < step.AverageDurationHours && step.AverageDurationHours < step.MaxDurationHours);
        // An unknown tenantId yields no rows.
        var others = await admin.GetFromJsonAsync<List<SlaReportDto>>($"api/reports/sla?tenantId={Guid.NewGuid()}");
        Assert.Empty(others!);
    }

    [Fact]
    public async Task Details_filter_by_status_and_date_and_export_csv()
    {
        var (context, _) = await app.SignedInContextAsync();
        await using var _c = context;
        var admin = await app.AdminClientAsync();
        var (definitionId, workflow) = await DefinitionAsync(admin, AppFixture.AdminEmail);
        var running = await StartAsync(admin, definitionId, 10);
        // One instance stays running and one is approved at once, so the filters below have two
        // statuses to tell apart.
        await DecideAsync(admin, await StartAsync(admin, definitionId, 20), true);

        var page = context.Render<DetailedReports>();
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("tbody tr").Count(r => r.TextContent.Contains(workflow)))); // this month's
        var selects = page.FindComponents<MudSelect<string>>();
        // The first select is the status and the second the workflow definition; "Filtrele"
        // applies them.
        await page.InvokeAsync(() => selects[0].Instance.ValueChanged.InvokeAsync("Running"));
        await page.InvokeAsync(() => selects[1].Instance.ValueChanged.InvokeAsync(definitionId.ToString()));
        Click(page, "Filtrele");
        page.WaitForAssertion(() => Assert.Equal(workflow, Assert.Single(page.FindAll("tbody tr")).QuerySelector("td")!.TextContent.Trim()));
        Click(page, "CSV İndir");

        // The CSV is delivered as a JS "eval" call holding a base64 data URL; the text between
        // "base64," and the next single quote is decoded.
        page.WaitForAssertion(() => Assert.NotEmpty(context.JSInterop.Invocations["eval"]));
        var script = context.JSInterop.Invocations["eval"].Last().Arguments[0]!.ToString()!;
        var csv = Encoding.UTF8.GetString(Convert.FromBase64String(script.Split("base64,")[1].Split('\'')[0]));
        // Semicolon-separated header; TrimEnd removes a possible carriage return at the end of the
        // line.
        Assert.Equal("Akış Adı;Başlatan;Başlama;Bitiş;Durum;Mevcut Adım", csv.Split('\n')[0].TrimEnd());
        Assert.Contains($"{workflow};System Administrator;", csv);
        // The first data row is the running instance, whose status and current step are its last
        // two columns.
        Assert.EndsWith(";Running;Manager approval", csv.Split('\n')[1].TrimEnd());
        // The end date covers its whole day: today's instance is in "today", not in a range ending yesterday.
        async Task<List<DetailedReportItemDto>> Range(DateTime end) => (await (await admin.PostAsJsonAsync("api/reports/details",
            new DetailedReportFilter { StartDate = DateTime.Today.AddDays(-1), EndDate = end, WorkflowDefinitionId = definitionId.ToString() }))
            .Content.ReadFromJsonAsync<List<DetailedReportItemDto>>())!;
        // Both instances were created today: a range from yesterday to today holds both, a range
        // ending yesterday holds none.
        Assert.Equal(2, (await Range(DateTime.Today)).Count);
        Assert.Empty(await Range(DateTime.Today.AddDays(-1)));
        Assert.Contains(await Range(DateTime.Today), i => i.InstanceId == running && i.Status == "Running");
    }
}
