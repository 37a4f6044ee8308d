/*
 * Exercises the admin pages for AI, LDAP, email and audit settings, the email and audit log
 * viewers, and the AI assistant drawer. Each test signs a fresh bUnit context in and drives
 * MudBlazor inputs by placeholder, position or component. It then checks persistence either by
 * rendering the page again or by reading the admin API through the two helpers below. Data that a
 * page must list, such as a sent email or audited setting changes, is created through the API
 * before the page renders, so the page's first load already includes it.
 */
using System.Net.Http.Json;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;
using FendaVio.UI.Components;
using FendaVio.UI.Pages;
using FendaVio.UI.Pages.Admin;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace FendaVio.Tests;

[Collection(nameof(AppCollection))]
public class SystemSettingsTests(AppFixture app)
{
    /// <summary>
    /// Used for every wait in this class, because these pages load their data from the API before
    /// rendering forms, tables or the drawer's content.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Reads all settings of one category through an admin client. The null-forgiving operator
    /// assumes the endpoint always returns a list.
    /// </summary>
    private async Task<List<SystemSetting>> CategoryAsync(string category) =>
        (await (await app.AdminClientAsync()).GetFromJsonAsync<List<SystemSetting>>($"api/settings/category/{category}"))!;

    /// <summary>
    /// Requests pageSize 100 so a single page holds every match a test produces. The term is
    /// escaped because it can contain characters such as @ or +.
    /// </summary>
    private async Task<PagedResult<AuditLogDetailDto>> AuditAsync(string searchTerm) =>
        (await (await app.AdminClientAsync()).GetFromJsonAsync<PagedResult<AuditLogDetailDto>>($"api/audit-logs?pageSize=100&searchTerm={Uri.EscapeDataString(searchTerm)}"))!;

    [Fact]
    public async Task Ai_settings_save_and_a_test_prompt_uses_the_unsaved_values()
    {
        await using var context = app.CreateContext();
        await app.SignInAsync(context);
        var page = context.Render<AiSettings>();
        // The form appears only after the current settings have loaded, so typing earlier could be
        // overwritten by the loaded values.
        page.WaitForElement("form", Wait);

        // The model and base-URL fields have no other stable selector, so their placeholders
        // identify them.
        await page.Find("input[placeholder='llama3.2']").ChangeAsync(new() { Value = "qwen2.5" });
        await page.Find("input[placeholder='http://10.47.0.2:11434']").ChangeAsync(new() { Value = "http://ollama.local:11434" });
        await page.FindAll("button").Single(b => b.TextContent.Contains("Send test prompt")).ClickAsync(new());
        // The test output names the model and URL that were actually used. Matching the newly
        // typed values shows the prompt took them from the form and not from stored settings.
        page.WaitForAssertion(() => Assert.Contains("Ollama model \"qwen2.5\" at http://ollama.local:11434", page.Find(".font-mono").TextContent), Wait);
        // The category still lacks the new model at this point, which proves that sending a test
        // prompt does not save anything.
        Assert.DoesNotContain((await CategoryAsync("AI")), s => s.Value == "qwen2.5");

        await page.Find("form").SubmitAsync();

        // After the submit, both keys hold the typed values, so saving writes the same fields the
        // test prompt used.
        var saved = await CategoryAsync("AI");
        Assert.Equal("qwen2.5", saved.Single(s => s.Key == "Ai:DefaultModel").Value);
        Assert.Equal("http://ollama.local:11434", saved.Single(s => s.Key == "Ai:BaseUrl").Value);
    }

    [Fact]
    public async Task Ai_test_prompt_shows_why_the_provider_refused()
    {
        await using var context = app.CreateContext();
        await app.SignInAsync(context);
        var page = context.Render<AiSettings>();
        page.WaitForElement("form", Wait);

        // MudSelect is changed by raising its ValueChanged callback. InvokeAsync runs it on the
        // renderer's dispatcher, as a real user choice would be.
        await page.InvokeAsync(() => page.FindComponent<MudSelect<string>>().Instance.ValueChanged.InvokeAsync("OpenAI-Compatible"));
        await page.FindAll("button").Single(b => b.TextContent.Contains("Send test prompt")).ClickAsync(new());

        // With no API key entered for this provider, the output shows the HTTP status followed by
        // the server's reason, compared word for word.
        page.WaitForAssertion(() => Assert.Equal("HTTP 400: The OpenAI-compatible provider needs an API key.", page.Find(".font-mono").TextContent), Wait);
    }

    [Fact]
    public async Task Assistant_answers_about_the_page_and_closing_it_tells_the_layout()
    {
        await using var context = app.CreateContext();
        await app.SignInAsync(context);
        // Records every value the drawer reports through OpenChanged, standing in for the layout's
        // two-way binding.
        var open = true;
        var drawer = context.Render<AIAssistantDrawer>(p => p
            .Add(d => d.Open, true)
            .Add(d => d.OpenChanged, (bool value) => open = value));
        // Waits for the knowledge-base line ending in "chunks", so the drawer has finished loading
        // before the question is typed.
        drawer.WaitForAssertion(() => Assert.EndsWith("chunks", drawer.Find("strong").TextContent), Wait);

        await drawer.Find("input[type=text]").InputAsync(new() { Value = "What does this page do?" });
        // The question is sent by pressing Enter in the text input, not by a button.
        await drawer.Find("input[type=text]").KeyDownAsync(new KeyboardEventArgs { Key = "Enter" });

        drawer.WaitForAssertion(() => Assert.Contains("You asked: What does this page do?", drawer.Markup), Wait);
        // The reply includes the current path. The fresh context has not navigated anywhere, so
        // that path is the root.
        Assert.Contains("Current page: /", drawer.Markup);

        // Closing the drawer itself (overlay or Escape) must reach the layout's @bind-Open, or the button needs two clicks.
        await drawer.InvokeAsync(() => drawer.FindComponent<MudDrawer>().Instance.OpenChanged.InvokeAsync(false));
        Assert.False(open);
    }

    [Fact]
    public async Task Assistant_shows_the_knowledge_base_size_after_a_rescan()
    {
        var admin = await app.AdminClientAsync();
        (await admin.PostAsync("api/ai/index-codebase", null)).EnsureSuccessStatusCode();
        var chunks = (await admin.GetFromJsonAsync<Dictionary<string, int>>("api/ai/index-status"))!["totalChunks"];
        await using var context = app.CreateContext();
        await app.SignInAsync(context);

        var drawer = context.Render<AIAssistantDrawer>(p => p.Add(d => d.Open, true));

        // A positive count rules out an empty index matching "0 chunks" by chance.
        Assert.True(chunks > 0);
        drawer.WaitForAssertion(() => Assert.Contains($"{chunks} chunks", drawer.Find("strong").TextContent), Wait);
    }

    [Fact]
    public async Task Ldap_settings_are_saved_and_shown_again()
    {
        await using var context = app.CreateContext();
        await app.SignInAsync(context);
        var page = context.Render<LdapSettings>();
        page.WaitForElement("form", Wait);

        await page.Find("input[placeholder='ldap.example']").ChangeAsync(new() { Value = "ldap.corp.example" });
        await page.Find("input[placeholder='(sAMAccountName={0})']").ChangeAsync(new() { Value = "(uid={0})" });
        // Only the first checkbox is switched on. The check after reloading looks for the checked
        // attribute on that same position.
        await page.FindAll("input[type=checkbox]")[0].ChangeAsync(new() { Value = true });
        await page.Find("form").SubmitAsync();

        // A second, fresh instance loads from the API. Values shown there come from storage and
        // not from the first instance's state.
        var again = context.Render<LdapSettings>();
        again.WaitForElement("form", Wait);
        Assert.Equal("ldap.corp.example", again.Find("input[placeholder='ldap.example']").GetAttribute("value"));
        Assert.Equal("(uid={0})", again.Find("input[placeholder='(sAMAccountName={0})']").GetAttribute("value"));
        Assert.True(again.FindAll("input[type=checkbox]")[0].HasAttribute("checked"));
    }

    [Fact]
    public async Task Email_settings_are_saved_and_shown_again()
    {
        await using var context = app.CreateContext();
        await app.SignInAsync(context);
        var page = context.Render<EmailSettings>();
        page.WaitForElement("form", Wait);

        await page.Find("input[placeholder='smtp.example']").ChangeAsync(new() { Value = "smtp.corp.example" });
        await page.Find("input[placeholder='noreply@company.example']").ChangeAsync(new() { Value = "flow@corp.example" });
        await page.Find("form").SubmitAsync();

        var again = context.Render<EmailSettings>();
        again.WaitForElement("form", Wait);
        Assert.Equal("smtp.corp.example", again.Find("input[placeholder='smtp.example']").GetAttribute("value"));
        Assert.Equal("flow@corp.example", again.Find("input[placeholder='noreply@company.example']").GetAttribute("value"));
        // The port field was never typed into, yet after saving the category holds SmtpPort 587.
        Assert.Contains(await CategoryAsync("EmailSettings"), s => s.Key == "EmailSettings:SmtpPort" && s.Value == "587");
    }

    [Fact]
    public async Task Email_log_lists_a_password_reset_and_shows_its_body()
    {
        // The forgot-password call uses an unauthenticated client, as a signed-out user would.
        using var anonymous = new HttpClient { BaseAddress = new Uri(app.ApiAddress) };
        (await anonymous.PostAsJsonAsync("api/identity/forgot-password", new { Email = AppFixture.AdminEmail })).EnsureSuccessStatusCode();
        await using var context = app.CreateContext();
        await app.SignInAsync(context);
        // Dialogs opened by the page render into this separate provider component, so the dialog
        // assertions query it rather than the page.
        var dialogs = context.Render<MudDialogProvider>();
        var page = context.Render<EmailLogs>();

        // Only the first body row is checked, so the reset email just sent must be listed first.
        page.WaitForAssertion(() => Assert.Contains("FendaVio password reset", page.Find("tbody tr").TextContent), Wait);
        Assert.Contains(AppFixture.AdminEmail, page.Find("tbody tr").TextContent);
        await page.Find("tbody tr button").ClickAsync(new());
        dialogs.WaitForAssertion(() => Assert.Contains("reset-password?token=", dialogs.Find("a").GetAttribute("href")), Wait);
    }

    [Fact]
    public async Task Email_log_shows_a_body_without_the_script_that_a_workflow_name_brought()
    {
        var admin = await app.AdminClientAsync();
        // A Start node linked straight to an End node. Starting one instance of it leads to a
        // "Workflow completed" email that the log lists.
        var graph = new GraphData { Nodes = [new() { Id = "s", Type = "Start" }, new() { Id = "e", Type = "End" }], Links = [new() { SourceId = "s", TargetId = "e" }] };
        // The workflow name embeds an img element carrying an onerror attribute, and that name
        // ends up in the email body.
        var name = "Trip <img src=\"x\" onerror=\"alert(1)\"> form";
        var created = await admin.PostAsJsonAsync("api/workflow-definitions", new { name, definitionJson = System.Text.Json.JsonSerializer.Serialize(graph) });
        (await admin.PostAsJsonAsync("api/workflow-instances", new { definitionId = await created.Content.ReadFromJsonAsync<Guid>(), inputs = new { } })).EnsureSuccessStatusCode();
        var (context, dialogs) = await app.SignedInContextAsync();
        await using var _ = context;
        var page = context.Render<EmailLogs>();

        page.WaitForAssertion(() => Assert.Contains("Workflow completed", page.Find("tbody tr").TextContent), Wait);
        await page.Find("tbody tr button").ClickAsync(new());
        dialogs.WaitForAssertion(() => Assert.Contains("Trip", dialogs.Find(".mud-dialog").TextContent), Wait);
        // The dialog shows the name's text, but no element with an onerror attribute exists. This
        // means the markup in the name was not rendered as HTML.
        Assert.Empty(dialogs.FindAll("[onerror]"));
    }

    [Fact]
    public async Task Audit_log_pages_searches_and_shows_old_and_new_values()
    {
        var admin = await app.AdminClientAsync();
        // Twelve new keys in one category, all with the value "one". Each insert gives at least
        // one audit entry, so the first page fills.
        var keys = Enumerable.Range(1, 12).Select(i => new SystemSetting { Key = $"PagingTest:Key{i}", Value = "one", Category = "PagingTest" }).ToList();
        (await admin.PostAsJsonAsync("api/settings/batch", keys)).EnsureSuccessStatusCode();
        // Changing Key1 and posting it alone adds an update entry with "one" as the old value and
        // "two" as the new one.
        keys[0].Value = "two";
        (await admin.PostAsJsonAsync("api/settings/batch", keys.Take(1))).EnsureSuccessStatusCode();
        await using var context = app.CreateContext();
        await app.SignInAsync(context);
        var dialogs = context.Render<MudDialogProvider>();
        var page = context.Render<AuditLogs>();
        // With more entries than a page holds, the table shows its page size of ten rows.
        page.WaitForAssertion(() => Assert.Equal(10, page.FindAll("tbody tr").Count), Wait);

        var search = page.Find("input[type=text]");
        await search.InputAsync(new() { Value = "PagingTest:Key1" });
        // An empty KeyUp after the input is what makes the page run the search.
        await search.KeyUpAsync(new KeyboardEventArgs());

        // Key1 (created, then updated), Key10, Key11, Key12: newest first.
        page.WaitForAssertion(() => Assert.Equal(5, page.FindAll("tbody tr").Count), Wait);
        // The pager text shows the range on screen and the total, both 5.
        Assert.Contains("1-5 / 5", page.Markup);
        // The newest row is Key1's update, whose detail dialog shows the old and new values in two
        // pre blocks, in that order.
        await page.FindAll("tbody tr")[0].QuerySelector("button")!.ClickAsync(new());
        dialogs.WaitForAssertion(() => Assert.Equal(new[] { "one", "two" }, dialogs.FindAll("pre").Select(p => p.TextContent)), Wait);
    }

    [Fact]
    public async Task Audit_settings_switch_holds_after_a_reload_and_stops_user_entries()
    {
        var admin = await app.AdminClientAsync();
        var created = await admin.PostAsJsonAsync("api/users", new RegisterRequest { Email = "audit.subject@company.example", Password = "Secret123!", FirstName = "Audit", LastName = "Subject" });
        var id = (await created.Content.ReadFromJsonAsync<UserDto>())!.Id;
        // Each rename is a PUT that changes only the last name and must succeed, giving at most
        // one Update entry per call.
        async Task RenameAsync(string lastName) =>
            (await admin.PutAsJsonAsync($"api/users/{id}", new { LastName = lastName })).EnsureSuccessStatusCode();
        await using var context = app.CreateContext();
        await app.SignInAsync(context);
        var page = context.Render<AuditSettings>();
        // The page shows six checkboxes, one per card. Waiting for all six ensures the settings
        // have loaded.
        page.WaitForAssertion(() => Assert.Equal(6, page.FindAll("input[type=checkbox]").Count), Wait);

        // Users is the first card.
        await page.FindAll("input[type=checkbox]")[0].ChangeAsync(new() { Value = false });
        await RenameAsync("Unaudited");
        var reloaded = context.Render<AuditSettings>();
        // A freshly rendered page must show the switch off, proving the change was stored and not
        // only held in the first component.
        reloaded.WaitForAssertion(() => Assert.False(reloaded.FindAll("input[type=checkbox]")[0].HasAttribute("checked")), Wait);
        await reloaded.FindAll("input[type=checkbox]")[0].ChangeAsync(new() { Value = true });
        await RenameAsync("Öztürk+");

        // The first rename ran while auditing of users was off, so exactly one Update entry, from
        // the second rename, must exist.
        var updates = (await AuditAsync("audit.subject@company.example")).Items.Where(e => e.Action == "Update").ToList();
        // The non-ASCII letters and the plus sign appear in NewValues as typed, not as JSON escape
        // sequences.
        Assert.Contains("\"lastName\": \"Öztürk+\"", Assert.Single(updates).NewValues);
    }
}
