/*
 * Integration tests for following started workflows through the UI. StartAsync first creates a
 * four-node approval workflow through the API and starts it, and only then is a signed-in bUnit
 * context rendered, so each page finds the instance when it loads. Each test checks what the list
 * page, the diagram viewer, the attachments panel or the notifications page shows, then confirms
 * the same state through the API. OpenedUrls takes the place of the device service, so opening an
 * attachment only records its URL and the test fetches the file itself. Workflow names get a
 * random suffix so a test can pick out its own rows among data left by other tests that share the
 * fixture.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Blazor.Diagrams.Core.Geometry;
using Blazor.Diagrams.Core.Models;
using FendaVio.Shared.Dtos;
using FendaVio.UI.Components.Workflow;
using FendaVio.UI.Pages;
using FendaVio.UI.Pages.Workflows;
using FendaVio.UI.Services;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace FendaVio.Tests;

/// <summary>
/// xUnit gives every test class in this collection the same AppFixture instance and does not run
/// them in parallel with one another, so data written by one test is visible to the others.
/// </summary>
[Collection(nameof(AppCollection))]
public class FollowingWorkflowsTests(AppFixture app)
{
    /// <summary>
    /// Upper bound for each WaitForAssertion; the assertion is retried after renders until it
    /// passes or this time runs out.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>Start → "Manager approval" (the admin) → "Finance review" (role:Admin) → End, started once by the admin.</summary>
    private static async Task<Guid> StartAsync(HttpClient api, string name)
    {
        // Node "m" is assigned to the admin's email, so the admin receives the first task; node
        // "f" uses the "role:Admin" form. Both approval links carry the label "Onay", the outcome
        // the viewer test completes with, so the instance can move along them.
        var graph = new
        {
            nodes = new object[]
            {
                new { id = "s", type = "Start", title = "Start", x = 80, y = 160 },
                new { id = "m", type = "Approval", title = "Manager approval", x = 320, y = 160, approver = AppFixture.AdminEmail },
                new { id = "f", type = "Approval", title = "Finance review", x = 560, y = 160, approver = "role:Admin" },
                new { id = "e", type = "End", title = "End", x = 800, y = 160 },
            },
            links = new object[]
            {
                new { sourceId = "s", targetId = "m" },
                new { sourceId = "m", targetId = "f", label = "Onay" },
                new { sourceId = "f", targetId = "e", label = "Onay" },
            },
        };
        // The graph is serialized into a string field of the request rather than sent as a nested
        // object; the response body is the new definition's Guid.
        var created = await api.PostAsJsonAsync("api/workflow-definitions", new { name, description = "", definitionJson = JsonSerializer.Serialize(graph) });
        var definitionId = await created.Content.ReadFromJsonAsync<Guid>();
        // The amount 1250.5 is the start input that the viewer test later expects to see formatted
        // with two decimals.
        var started = await api.PostAsJsonAsync("api/workflow-instances", new StartWorkflowRequest { DefinitionId = definitionId, Inputs = new() { ["amount"] = 1250.5 } });
        // The start response is an object, so the instanceId property is read out of a
        // JsonElement.
        return (await started.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("instanceId").GetGuid();
    }

    /// <summary>
    /// Test double for IDeviceService: it returns fixed values and no device token, and
    /// OpenUrlAsync only appends to Urls, so a test can assert that exactly one URL was opened.
    /// </summary>
    private sealed class OpenedUrls : IDeviceService
    {
        public List<string> Urls { get; } = new();
        public bool IsPhone => false;
        public string AppVersion => "1.0.0";
        public int BuildNumber => 1;
        public string Platform => "test";
        public string DeviceName => "test";
        public Task<string?> GetDeviceTokenAsync() => Task.FromResult<string?>(null);
        public Task OpenUrlAsync(string url) { Urls.Add(url); return Task.CompletedTask; }
        public void SaveCulture(string culture) { }
    }

    [Fact]
    public async Task List_shows_a_started_instance_with_its_step_and_assignee()
    {
        // A six-character random suffix makes the name unique, so Single below matches only this
        // test's row.
        var name = "Purchase " + Guid.NewGuid().ToString("N")[..6];
        var id = await StartAsync(await app.AdminClientAsync(), name);
        await using var context = app.CreateContext();
        await app.SignInAsync(context);

        var page = context.Render<List>();

        page.WaitForAssertion(() =>
        {
            // The row is found by the instance id in its text; Single fails if there is no such
            // row or more than one.
            var row = page.FindAll("tbody tr").Single(r => r.TextContent.Contains(id.ToString()));
            Assert.Contains(name, row.TextContent);
            Assert.Contains("Manager approval", row.TextContent);
            // The assignee cell holds the display name, a slash, then the email.
            Assert.Contains("System Administrator / " + AppFixture.AdminEmail, row.TextContent);
            Assert.NotNull(row.QuerySelector($"a[href='/workflows/view/{id}']"));
        }, Wait);
    }

    [Fact]
    public async Task Viewer_marks_executed_steps_the_current_one_and_the_path_taken()
    {
        var api = await app.AdminClientAsync();
        var id = await StartAsync(api, "Viewer " + Guid.NewGuid().ToString("N")[..6]);
        // Completing the admin's task on "m" with the outcome "Onay" moves the instance on to
        // "Finance review", so the viewer has two executed steps, one current step and one
        // untouched step.
        var task = (await api.GetFromJsonAsync<List<UserTaskDto>>("api/user-tasks"))!.Single(t => t.WorkflowInstanceId == id);
        await api.PostAsJsonAsync($"api/user-tasks/{task.Id}/complete", new TaskCompletionRequest { Approved = true, Outcome = "Onay" });
        await using var context = app.CreateContext();
        // Without a browser, the diagram library's JS call for the element's bounds gets a fixed
        // 1000×800 rectangle, so the designer can lay out its nodes.
        context.JSInterop.Setup<Rectangle>("ZBlazorDiagrams.getBoundingClientRect", _ => true).SetResult(new Rectangle(0, 0, 1000, 800));
        await app.SignInAsync(context);

        var page = context.Render<Viewer>(p => p.Add(v => v.InstanceId, id));

        // Waits until all four nodes are in the diagram before any titles or links are read.
        page.WaitForAssertion(() => Assert.Equal(4, page.FindComponent<WorkflowDesigner>().Instance.Diagram.Nodes.Count), Wait);
        var diagram = page.FindComponent<WorkflowDesigner>().Instance.Diagram;
        // Executed steps get the ✅ prefix, the current step gets ▶️, and the step not yet reached
        // keeps its plain title.
        Assert.Equal(new[] { "✅ Start", "✅ Manager approval", "▶️ Finance review", "End" }, diagram.Nodes.Select(n => n.Title));
        // Colours are checked in link order: the two links already traversed (s→m and m→f) share
        // one colour, and the untaken f→e link has another.
        Assert.Equal(new[] { "#28a745", "#28a745", "#b0b0b0" }, diagram.Links.Cast<LinkModel>().Select(l => l.Color));
        // The history entry names who completed the task and the outcome used.
        Assert.Contains("Task completed by " + AppFixture.AdminEmail + ": Onay", page.Markup);
        // The expected text uses the same "N2" formatting in the current culture, so it matches
        // however that culture groups and separates digits.
        Assert.Contains(1250.5.ToString("N2"), page.Markup);
    }

    [Fact]
    public async Task Attachments_upload_open_and_delete_after_confirmation()
    {
        var api = await app.AdminClientAsync();
        var id = await StartAsync(api, "Files " + Guid.NewGuid().ToString("N")[..6]);
        await using var context = app.CreateContext();
        var device = new OpenedUrls();
        // The double is registered before sign-in and rendering, so the panel resolves it instead
        // of the real device service.
        context.Services.AddSingleton<IDeviceService>(device);
        await app.SignInAsync(context);
        // The dialog provider has to be rendered for the delete confirmation to appear in any
        // markup.
        var dialogs = context.Render<MudDialogProvider>();
        var panel = context.Render<WorkflowAttachments>(p => p.Add(a => a.InstanceId, id));
        // "Dosya yok." is the panel's empty-state text; waiting for it means the initial load has
        // finished.
        panel.WaitForAssertion(() => Assert.Contains("Dosya yok.", panel.Markup), Wait);

        // bUnit simulates choosing a file in the InputFile, which sends it through the panel's
        // upload path.
        panel.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText("Quote: 1250.50 EUR", "quote.txt", contentType: "text/plain"));
        // The uploaded file appears as a link titled with its file name, and the uploader's email
        // is shown next to it.
        panel.WaitForAssertion(() => Assert.Contains(AppFixture.AdminEmail, panel.Find("a[title='quote.txt']").Parent!.TextContent), Wait);

        await panel.Find("a[title='quote.txt']").ClickAsync(new());
        // The panel opens an absolute URL on the API under /api/attachments/ through the device
        // service rather than navigating.
        Assert.StartsWith(app.ApiAddress + "/api/attachments/", Assert.Single(device.Urls));
        // The admin client carries the auth header, so it can download the file the panel pointed
        // to.
        using var file = await api.GetAsync(device.Urls[0]);
        Assert.Equal("text/plain", file.Content.Headers.ContentType!.MediaType);
        Assert.Equal("quote.txt", file.Content.Headers.ContentDisposition!.FileName);
        Assert.Equal("Quote: 1250.50 EUR", await file.Content.ReadAsStringAsync());

        // The click is not awaited yet, because its handler waits for the confirmation dialog; it
        // completes only after "Sil" in the dialog is clicked below.
        var deleting = panel.Find("button[title='Sil']").ClickAsync(new());
        await dialogs.WaitForElement(".mud-dialog", Wait).QuerySelectorAll("button").Single(b => b.TextContent == "Sil").ClickAsync(new());
        await deleting;
        panel.WaitForAssertion(() => Assert.Contains("Dosya yok.", panel.Markup), Wait);
        // The API lists no attachments left for the instance, so the delete reached the server and
        // did not only change the panel.
        Assert.Empty((await api.GetFromJsonAsync<List<WorkflowAttachmentDto>>($"api/attachments/instance/{id}"))!);
    }

    [Fact]
    public async Task Files_over_10_MB_are_refused_by_the_panel_and_by_the_api()
    {
        var api = await app.AdminClientAsync();
        var id = await StartAsync(api, "Big " + Guid.NewGuid().ToString("N")[..6]);
        await using var context = app.CreateContext();
        await app.SignInAsync(context);
        var toasts = new List<ToastMessage>();
        // Every toast raised through ToastService during the test is collected for the assertion
        // below.
        context.Services.GetRequiredService<ToastService>().OnToast += toasts.Add;
        var panel = context.Render<WorkflowAttachments>(p => p.Add(a => a.InstanceId, id));
        panel.WaitForAssertion(() => Assert.Contains("Dosya yok.", panel.Markup), Wait);

        // 10 × 1024 × 1024 + 1 = 10,485,761 bytes, one byte over the limit.
        panel.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(new byte[10 * 1024 * 1024 + 1], "big.bin"));

        // The panel rejects the file with exactly one toast.
        panel.WaitForAssertion(() => Assert.Equal("Dosya boyutu 10MB'dan büyük olamaz.", Assert.Single(toasts).Message), Wait);
        // The same oversized body is posted straight to the API, so the server-side limit is
        // tested separately from the panel's check.
        using var form = new MultipartFormDataContent { { new ByteArrayContent(new byte[10 * 1024 * 1024 + 1]), "file", "big.bin" } };
        var refused = await api.PostAsync($"api/attachments/instance/{id}", form);
        // 413 with a plain-text message, and the list below shows nothing was stored.
        Assert.Equal(413, (int)refused.StatusCode);
        Assert.Equal("The file must be at most 10 MB.", await refused.Content.ReadAsStringAsync());
        Assert.Empty((await api.GetFromJsonAsync<List<WorkflowAttachmentDto>>($"api/attachments/instance/{id}"))!);
    }

    [Fact]
    public async Task Notifications_mark_one_read_then_all_read()
    {
        var api = await app.AdminClientAsync();
        // Two starts give the admin at least two notifications, so one can stay unread after a
        // single one is marked.
        await StartAsync(api, "Notify " + Guid.NewGuid().ToString("N")[..6]);
        await StartAsync(api, "Notify " + Guid.NewGuid().ToString("N")[..6]);
        async Task<List<SystemNotificationDto>> MineAsync() =>
            (await api.GetFromJsonAsync<List<SystemNotificationDto>>("api/notifications?userEmail=" + Uri.EscapeDataString(AppFixture.AdminEmail)))!;
        // The first entry of the list is taken as the newest notification; it must begin unread.
        var newest = (await MineAsync())[0];
        Assert.False(newest.IsRead);
        await using var context = app.CreateContext();
        await app.SignInAsync(context);

        var page = context.Render<Notifications>();
        page.WaitForAssertion(() => Assert.Contains(newest.Message, page.Markup), Wait);

        // Clicking the card that holds the message marks only that notification read.
        await page.FindAll("div.cursor-pointer").First(d => d.TextContent.Contains(newest.Message)).ClickAsync(new());
        var afterOne = await MineAsync();
        Assert.True(afterOne.Single(n => n.Id == newest.Id).IsRead);
        // At least one other notification, such as the one from the second start, must still be
        // unread.
        Assert.Contains(afterOne, n => !n.IsRead);

        await page.FindAll("button").Single(b => b.TextContent == "Mark all as read").ClickAsync(new());
        // Unread cards carry the border-primary class; waiting for none to remain lets the page
        // finish before the API is checked.
        page.WaitForAssertion(() => Assert.Empty(page.FindAll("div.cursor-pointer.border-primary")), Wait);
        Assert.All(await MineAsync(), n => Assert.True(n.IsRead));
    }
}
