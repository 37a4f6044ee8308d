using System.Net;
using System.Net.Http.Json;
using AngleSharp.Dom;
using FendaVio.Shared.Dtos;
using FendaVio.UI.Pages.Reports;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace FendaVio.Tests;

/// <summary>Custom reports (designer, viewer, sharing) and the statistics, user performance, SLA and details reports.</summary>
[Collection(nameof(AppCollection))]
public class ReportsTests(AppFixture app)
{
    private async Task<(BunitContext Context, IRenderedComponent<MudDialogProvider> Dialogs)> OpenAsync()
    {
        var context = app.CreateContext();
        await app.SignInAsync(context);
        context.Render<MudPopoverProvider>();
        return (context, context.Render<MudDialogProvider>());
    }

    /// <summary>Clicks the button whose text ends with `text` (after its icon's name) or whose title is `text`.</summary>
    private static void Click(IRenderedComponent<IComponent> host, string text)
    {
        bool Match(IElement b) => b.TextContent.Trim().EndsWith(text) || b.GetAttribute("title") == text;
        host.WaitForState(() => host.FindAll("button").Any(Match));
        host.FindAll("button").First(Match).Click();
    }

    /// <summary>A new user of the demo tenant with the given role, and an HttpClient signed in as them.</summary>
    private async Task<(string Email, HttpClient Client)> MemberAsync(HttpClient admin, string role)
    {
        var email = $"r{Guid.NewGuid():N}@company.example";
        (await admin.PostAsJsonAsync("api/users", new { email, password = "Passw0rd", firstName = "Rita", lastName = "Report" })).EnsureSuccessStatusCode();
        await admin.PostAsJsonAsync("api/roles", new { name = role });
        (await admin.PostAsJsonAsync($"api/roles/{role}/users", new { email })).EnsureSuccessStatusCode();
        var client = new HttpClient { BaseAddress = new Uri(app.ApiAddress) };
        var login = await client.PostAsJsonAsync("api/identity/login", new { email, password = "Passw0rd" });
        client.DefaultRequestHeaders.Authorization = new("Bearer", (await login.Content.ReadFromJsonAsync<Dictionary<string, object>>())!["token"].ToString());
        return (email, client);
    }

    private static async Task<CustomReportDto> CreateReportAsync(HttpClient client, string name) =>
        (await (await client.PostAsJsonAsync("api/customreports", new CreateCustomReportRequest
        {
            Name = name, DataSourceType = ReportDataSourceType.Dataset, SelectedFieldsJson = "[\"Id\",\"CreatedAt\"]",
        })).Content.ReadFromJsonAsync<CustomReportDto>())!;

    [Fact]
    public async Task Sharing_a_report_with_a_role_lists_it_for_members_who_cannot_delete_it()
    {
        var (context, dialogs) = await OpenAsync();
        await using var _ = context;
        var admin = await app.AdminClientAsync();
        var (_, member) = await MemberAsync(admin, "Controllers");
        var report = await CreateReportAsync(admin, "Shared " + Guid.NewGuid().ToString("N")[..6]);
        Assert.DoesNotContain((await member.GetFromJsonAsync<List<CustomReportDto>>("api/customreports"))!, r => r.Id == report.Id);

        var page = context.Render<CustomReportsList>();
        page.WaitForAssertion(() => page.FindAll("h3").Single(h => h.TextContent == report.Name)
            .Closest(".group")!.QuerySelector("button[title=Share]")!.Click());
        dialogs.WaitForElement(".mud-switch input").Change(true);
        dialogs.Find("input[placeholder='Rol Adı veya ID']").Change("Controllers");
        Click(dialogs, "add");
        Click(dialogs, "Kaydet");
        dialogs.WaitForAssertion(() => Assert.Empty(dialogs.FindAll(".mud-dialog")));

        var listed = await member.GetFromJsonAsync<List<CustomReportDto>>("api/customreports");
        Assert.True(listed!.Single(r => r.Id == report.Id).IsPublished);
        Assert.Equal(HttpStatusCode.Forbidden, (await member.DeleteAsync($"api/customreports/{report.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await member.PostAsJsonAsync($"api/customreports/{report.Id}/execute", new { })).StatusCode);
    }
}
