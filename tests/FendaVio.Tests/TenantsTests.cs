/*
 * Covers the tenant admin pages and the tenant theme page. It tests creating and renaming a
 * tenant, the SaaS dashboard's active-user count and per-tenant user limit, tenant default colours
 * reaching another user, and logo upload and deletion with its size limit. Pages are driven
 * through bUnit, with dialogs rendered into a separate MudDialogProvider. Results are read back
 * through the admin API or an anonymous HttpClient. Tests that change shared state, such as the
 * demo tenant's limit or the stored sign-in, restore it in finally blocks.
 */
using System.Net;
using System.Net.Http.Json;
using AngleSharp.Dom;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;
using FendaVio.UI.Pages.Admin;
using FendaVio.UI.Pages.Saas;
using FendaVio.UI.Services;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace FendaVio.Tests;

[Collection(nameof(AppCollection))]
public class TenantsTests(AppFixture app)
{
    /// <summary>
    /// Single throws when no button or more than one button contains the text, so the text must be
    /// unique within the component.
    /// </summary>
    private static IElement Button<T>(IRenderedComponent<T> part, string text) where T : Microsoft.AspNetCore.Components.IComponent =>
        part.FindAll("button").Single(b => b.TextContent.Contains(text));

    /// <summary>
    /// Matches on contained text, so the text must pick out exactly one row. Inside
    /// WaitForAssertion, a throw means the lookup is simply retried.
    /// </summary>
    private static IElement Row<T>(IRenderedComponent<T> page, string text) where T : Microsoft.AspNetCore.Components.IComponent =>
        page.FindAll("tr").Single(r => r.TextContent.Contains(text));

    /// <summary>Save is enabled once the form has validated the name.</summary>
    private static void Save(IRenderedComponent<MudDialogProvider> dialogs)
    {
        // Clicking while the button is still disabled would do nothing, so this waits until it is
        // enabled before the single click.
        dialogs.WaitForAssertion(() => Assert.False(Button(dialogs, "Save").HasAttribute("disabled")));
        Button(dialogs, "Save").Click();
    }

    /// <summary>
    /// Looks a tenant up by exact name from the full list; Single throws if the name is missing or
    /// duplicated.
    /// </summary>
    private async Task<Tenant> TenantAsync(HttpClient admin, string name) =>
        (await admin.GetFromJsonAsync<List<Tenant>>("api/identity/tenants"))!.Single(t => t.Name == name);

    [Fact]
    public async Task Tenants_page_creates_a_tenant_and_renames_it_keeping_its_user_limit()
    {
        var (context, dialogs) = await app.SignedInContextAsync();
        await using var _ = context;
        var admin = await app.AdminClientAsync();
        // A random suffix keeps tenant names unique across runs against the same data.
        var name = "Northwind " + Guid.NewGuid().ToString("N")[..6];
        var page = context.Render<Tenants>();
        // The seeded tenant's row appearing means the list has loaded.
        page.WaitForAssertion(() => Row(page, "FendaVio Demo"));

        Button(page, "New tenant").Click();
        dialogs.WaitForElement("input").Change(name);
        Save(dialogs);
        page.WaitForAssertion(() => Row(page, name));

        // The first button in the new tenant's row opens the edit dialog for that tenant.
        Row(page, name).QuerySelector("button")!.Click();
        dialogs.WaitForElement("input").Change(name + " Ltd");
        Save(dialogs);
        page.WaitForAssertion(() => Row(page, name + " Ltd"));

        var tenant = await TenantAsync(admin, name + " Ltd");
        Assert.True(tenant.IsActive);
        // The rename sent from the dialog keeps the user limit at the default and the tenant
        // active.
        Assert.Equal(FendaVio.Api.Store.DefaultMaxUsers, tenant.MaxUsers);
    }

    [Fact]
    public async Task Saas_dashboard_counts_active_users_and_its_user_limit_refuses_a_user_past_it()
    {
        var (context, dialogs) = await app.SignedInContextAsync();
        await using var _ = context;
        var admin = await app.AdminClientAsync();
        var deactivated = await admin.PostAsJsonAsync("api/users", new RegisterRequest
        {
            Email = $"inactive-{Guid.NewGuid():N}@company.example", Password = "Secret123!", FirstName = "In", LastName = "Active",
        });
        (await admin.PutAsync($"api/users/{(await deactivated.Content.ReadFromJsonAsync<UserDto>())!.Id}/toggle-status", null)).EnsureSuccessStatusCode();
        var all = (await admin.GetFromJsonAsync<List<UserDto>>("api/users"))!;
        // The total from api/users includes the deactivated user, and it becomes the new limit
        // below.
        var users = all.Count;
        var page = context.Render<SaasDashboard>();
        page.WaitForAssertion(() => Row(page, "FendaVio Demo"));
        // The value element directly follows the span that holds the "Active users" label.
        var activeUsers = page.FindAll("span").Single(s => s.TextContent == "Active users").NextElementSibling!;
        Assert.Equal(all.Count(u => u.IsActive).ToString(), activeUsers.TextContent);
        try
        {
            Row(page, "FendaVio Demo").QuerySelector("button")!.Click();
            // Setting the demo tenant's limit to the number of users just read means the next
            // creation should be refused.
            dialogs.WaitForElement("input").Change(users.ToString());
            Button(dialogs, "Save").Click();
            // The new limit must appear as a whole cell value, so ">N<" is matched in the row's
            // HTML.
            page.WaitForAssertion(() => Assert.Contains(">" + users + "<", Row(page, "FendaVio Demo").InnerHtml));
            Assert.Equal(users, (await TenantAsync(admin, "FendaVio Demo")).MaxUsers);

            var created = await admin.PostAsJsonAsync("api/users", new RegisterRequest
            {
                Email = $"limit-{Guid.NewGuid():N}@company.example", Password = "Secret123!", FirstName = "Over", LastName = "Limit",
            });
            Assert.Equal(HttpStatusCode.BadRequest, created.StatusCode);
            Assert.Contains("TenantUserLimitReached", await created.Content.ReadAsStringAsync());
        }
        finally
        {
            var demo = await TenantAsync(admin, "FendaVio Demo");
            // Restores a limit of 50 even when an assertion failed, so later tests in the
            // collection can still create users.
            demo.MaxUsers = 50;
            (await admin.PutAsJsonAsync($"api/identity/tenants/{demo.Id}", demo)).EnsureSuccessStatusCode();
        }
    }

    [Fact]
    public async Task Tenant_defaults_saved_on_the_theme_page_reach_another_user_of_the_tenant()
    {
        var admin = await app.AdminClientAsync();
        var email = $"theme-{Guid.NewGuid():N}@company.example";
        (await admin.PostAsJsonAsync("api/users", new RegisterRequest { Email = email, Password = "Secret123!", FirstName = "Theme", LastName = "User" }))
            .EnsureSuccessStatusCode();
        var (context, _) = await app.SignedInContextAsync();
        await using (context)
        {
            var page = context.Render<ThemeSettings>();
            Button(page, "Okyanus").Click();
            // Picks a preset and saves it as the tenant defaults, not as the admin's own choice.
            Button(page, "Save as tenant defaults").Click();
            page.WaitForAssertion(() => Assert.Contains(context.Services.GetRequiredService<ISnackbar>().ShownSnackbars,
                s => s.Message == "Saved as the tenant defaults."));
        }

        await using var other = app.CreateContext();
        var provider = other.Services.GetRequiredService<FendaVio.App.Services.MauiAuthenticationStateProvider>();
        try
        {
            // LoginAsync is expected to return null on success, so the second context is now
            // signed in as the new user of the same tenant.
            Assert.Null(await provider.LoginAsync(email, "Secret123!"));
            var layout = other.Services.GetRequiredService<LayoutService>();
            // Loading the branding for that user must give the colours the admin saved as tenant
            // defaults.
            await layout.LoadTenantBrandingAsync(other.Services.GetRequiredService<IHttpClientFactory>(), other.JSInterop.JSRuntime);
            Assert.Equal(("#006064", "#001a1c"), (layout.PrimaryColor, layout.BackgroundDark));
        }
        finally
        {
            // Signs the admin back in, because the login above replaced the signed-in user held in
            // the device store shared by other contexts.
            await app.SignInAsync(other);
        }
    }

    [Fact]
    public async Task Admin_uploads_and_deletes_the_logo_and_a_file_over_2_MB_is_refused()
    {
        var (context, _) = await app.SignedInContextAsync();
        await using var __ = context;
        var layout = context.Services.GetRequiredService<LayoutService>();
        var snackbar = context.Services.GetRequiredService<ISnackbar>();
        using var anonymous = new HttpClient();
        var page = context.Render<ThemeSettings>();
        // A short byte array uploaded as a PNG image. The same bytes must come back from the logo
        // URL.
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };

        page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(png, "logo.png", contentType: "image/png"));
        page.WaitForAssertion(() => Assert.StartsWith(app.ApiAddress + "/api/identity/branding/logo/", layout.LogoUrl));
        // The logo is fetched without credentials, so the logo endpoint serves it to anonymous
        // callers.
        Assert.Equal(png, await anonymous.GetByteArrayAsync(layout.LogoUrl));

        Button(page, "Delete logo").Click();
        page.WaitForAssertion(() => Assert.Null(layout.LogoUrl));
        // LogoUrl is now null, so the demo tenant's logo address is built directly to confirm the
        // file is gone.
        var logoUrl = $"{app.ApiAddress}/api/identity/branding/logo/{FendaVio.Api.Store.DemoTenantId}";
        Assert.Equal(HttpStatusCode.NotFound, (await anonymous.GetAsync(logoUrl)).StatusCode);

        // One byte over 2 MB, the smallest size that must be refused.
        page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(new byte[2 * 1024 * 1024 + 1], "big.png", contentType: "image/png"));
        page.WaitForAssertion(() => Assert.Contains(snackbar.ShownSnackbars, s => s.Message == "The file is larger than 2 MB."));
        // The refused upload must not have stored anything, so the logo address still answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await anonymous.GetAsync(logoUrl)).StatusCode);
    }
}
