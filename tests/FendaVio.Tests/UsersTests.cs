/*
 * Tests the users, roles, organization definitions and profile pages through bUnit. Small helpers
 * find MudBlazor text fields by label and buttons by trailing text or title. They wait first,
 * because tables and dialogs render only after their API calls finish. Each test makes its own
 * users with unique addresses from NewEmail, usually through the admin API. It then performs one
 * action on the page and confirms it both in the rendered row and through the API. The profile
 * tests sign a newly created user into the context and sign the admin back in at the end.
 */
using System.Net.Http.Json;
using AngleSharp.Dom;
using FendaVio.App.Services;
using FendaVio.Shared.Dtos;
using FendaVio.UI.Pages;
using FendaVio.UI.Pages.Users;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace FendaVio.Tests;

/// <summary>Users, roles and permissions, organization definitions and the own profile.</summary>
[Collection(nameof(AppCollection))]
public class UsersTests(AppFixture app)
{
    /// <summary>
    /// The "N" format gives the GUID as 32 hex digits without dashes, so every call returns a new
    /// address.
    /// </summary>
    private static string NewEmail() => $"u{Guid.NewGuid():N}@company.example";

    /// <summary>
    /// Takes any host, either a page or the dialog provider. It waits until a field with that label
    /// exists; Single then throws if two fields share the label.
    /// </summary>
    private static void Type(IRenderedComponent<IComponent> host, string label, string value)
    {
        host.WaitForState(() => host.FindComponents<MudTextField<string>>().Any(f => f.Instance.Label == label));
        host.FindComponents<MudTextField<string>>().Single(f => f.Instance.Label == label).Find("input").Change(value);
    }

    /// <summary>Clicks the button whose text ends with `text` (its icon's name comes first) or whose title is `text`.</summary>
    private static void Click(IRenderedComponent<IComponent> host, string text)
    {
        // Trimming removes whitespace around the icon and the text. Single throws when several
        // buttons match, so the text or title must be unambiguous within the host.
        bool Match(IElement b) => b.TextContent.Trim().EndsWith(text) || b.GetAttribute("title") == text;
        host.WaitForState(() => host.FindAll("button").Any(Match));
        host.FindAll("button").Single(Match).Click();
    }

    /// <summary>Clicks a row's action button (the table may still be re-rendering the filtered rows).</summary>
    private static void ClickInRow(IRenderedComponent<IComponent> page, string rowText, string title) =>
        page.WaitForAssertion(() => Row(page, rowText).QuerySelector($"button[title={title}]")!.Click());

    private static IElement Row(IRenderedComponent<IComponent> page, string text) =>
        page.FindAll("tr").Single(r => r.TextContent.Contains(text));

    /// <summary>
    /// Creates the user with registration number "R-1", which later tests expect to survive edits.
    /// It then reads the user back by email to get the full DTO, including the Id.
    /// </summary>
    private static async Task<UserDto> CreateUserAsync(HttpClient admin, string email)
    {
        (await admin.PostAsJsonAsync("api/users", new { email, password = "Passw0rd", firstName = "Test", lastName = "User", registrationNumber = "R-1" })).EnsureSuccessStatusCode();
        return (await admin.GetFromJsonAsync<UserDto>("api/users/by-email?email=" + Uri.EscapeDataString(email)))!;
    }

    /// <summary>
    /// Returns null when no user has that exact address, which the delete test relies on.
    /// </summary>
    private static async Task<UserDto?> FindAsync(HttpClient admin, string email) =>
        (await admin.GetFromJsonAsync<List<UserDto>>("api/users"))!.SingleOrDefault(u => u.Email == email);

    /// <summary>Renders the Users page with the search narrowed to one address (the table pages by ten).</summary>
    private static IRenderedComponent<Users> UsersPage(BunitContext context, string search)
    {
        var page = context.Render<Users>();
        page.WaitForElement("table");
        // Narrowing the search keeps the new user on the first page of the table.
        page.Find("input[placeholder='Search users...']").Input(search);
        // All is true for an empty table body as well, so this also returns when nothing matches
        // yet.
        page.WaitForState(() => page.FindAll("tbody tr").All(r => r.TextContent.Contains(search)));
        return page;
    }

    [Fact]
    public async Task Users_page_creates_a_user_with_the_dialog()
    {
        var (context, dialogs) = await app.SignedInContextAsync();
        await using var _ = context;
        var email = NewEmail();
        var page = UsersPage(context, email);

        Click(page, "New user");
        Type(dialogs, "Email address", email);
        Type(dialogs, "Password", "Passw0rd");
        Type(dialogs, "First name", "Ada");
        Type(dialogs, "Last name", "Lovelace");
        Type(dialogs, "Registration no.", "R-42");
        Click(dialogs, "Save");

        // The registration number in the new row shows every typed field reached the server, not
        // just the email.
        page.WaitForAssertion(() => Assert.Contains("R-42", Row(page, email).TextContent));
        var created = await FindAsync(await app.AdminClientAsync(), email);
        // The user name is set to the email address, and a new user starts active.
        Assert.Equal(("Ada", "Lovelace", true, email), (created!.FirstName, created.LastName, created.IsActive, created.UserName));
        // A successful save closes the dialog.
        Assert.Empty(dialogs.FindAll(".mud-dialog"));
    }

    [Fact]
    public async Task Users_page_edits_a_user()
    {
        var (context, dialogs) = await app.SignedInContextAsync();
        await using var _ = context;
        var admin = await app.AdminClientAsync();
        var email = NewEmail();
        await CreateUserAsync(admin, email);
        var page = UsersPage(context, email);

        ClickInRow(page, email, "Edit");
        // In edit mode the email field is disabled, so the address cannot be changed from the
        // dialog.
        Assert.True(dialogs.WaitForElement("input[type=email]").HasAttribute("disabled"));
        Type(dialogs, "Last name", "Hopper");
        Click(dialogs, "Save");

        page.WaitForAssertion(() => Assert.Contains("Hopper", Row(page, email).TextContent));
        // The registration number is still "R-1", so saving the edit dialog did not clear fields
        // that were not touched.
        Assert.Equal(("Hopper", "R-1"), ((await FindAsync(admin, email))!.LastName, (await FindAsync(admin, email))!.RegistrationNumber));
    }

    [Fact]
    public async Task Users_page_deactivates_a_user()
    {
        var (context, dialogs) = await app.SignedInContextAsync();
        await using var _ = context;
        var admin = await app.AdminClientAsync();
        var email = NewEmail();
        await CreateUserAsync(admin, email);
        var page = UsersPage(context, email);

        ClickInRow(page, email, "Deactivate");
        // Deactivation asks for confirmation, and the Yes button lives in the dialog provider.
        Click(dialogs, "Yes");

        page.WaitForAssertion(() => Assert.Contains("Passive", Row(page, email).TextContent));
        Assert.False((await FindAsync(admin, email))!.IsActive);
        // A fresh client with no token tries the API login. A deactivated user must get 401.
        var signIn = await new HttpClient().PostAsJsonAsync(app.ApiAddress + "/api/identity/login", new { email, password = "Passw0rd" });
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, signIn.StatusCode);
    }

    [Fact]
    public async Task Users_page_deletes_a_user()
    {
        var (context, dialogs) = await app.SignedInContextAsync();
        await using var _ = context;
        var admin = await app.AdminClientAsync();
        var email = NewEmail();
        await CreateUserAsync(admin, email);
        var page = UsersPage(context, email);

        ClickInRow(page, email, "Delete");
        // This Delete is the confirmation dialog's button. The row's Delete button was found by
        // its title on the page instead.
        Click(dialogs, "Delete");

        page.WaitForAssertion(() => Assert.DoesNotContain(page.FindAll("tr"), r => r.TextContent.Contains(email)));
        Assert.Null(await FindAsync(admin, email));
    }

    [Fact]
    public async Task Seeded_admin_has_neither_deactivate_nor_delete()
    {
        var (context, _) = await app.SignedInContextAsync();
        await using var __ = context;
        // The seeded admin is searched by its own address so that its row is on screen.
        var page = UsersPage(context, AppFixture.AdminEmail);

        var row = Row(page, AppFixture.AdminEmail);
        Assert.NotNull(row.QuerySelector("button[title=Edit]"));
        Assert.Null(row.QuerySelector("button[title=Delete]"));
        Assert.Null(row.QuerySelector("button[title=Deactivate]"));
    }

    [Fact]
    public async Task User_dialog_refuses_a_missing_field_and_a_duplicate_email_and_says_why()
    {
        var (context, dialogs) = await app.SignedInContextAsync();
        await using var _ = context;
        var admin = await app.AdminClientAsync();
        var email = NewEmail();
        await CreateUserAsync(admin, email);
        var page = UsersPage(context, email);
        Click(page, "New user");

        // Saving the empty form must show validation messages and create nothing.
        Click(dialogs, "Save");
        dialogs.WaitForAssertion(() => Assert.Contains("First name is required.", dialogs.Markup));

        // The address is upper-cased to show that the duplicate check ignores letter case.
        Type(dialogs, "Email address", email.ToUpperInvariant());
        Type(dialogs, "Password", "Passw0rd");
        Type(dialogs, "First name", "Again");
        Type(dialogs, "Last name", "Same");
        Click(dialogs, "Save");

        dialogs.WaitForAssertion(() => Assert.Contains("is already taken", dialogs.Find(".mud-alert").TextContent));
        // Exactly one user with that address exists, compared without case, so the refused save
        // added nothing.
        Assert.Single((await admin.GetFromJsonAsync<List<UserDto>>("api/users"))!, u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public async Task User_dialog_refuses_a_user_over_the_tenant_limit()
    {
        var (context, dialogs) = await app.SignedInContextAsync();
        await using var _ = context;
        var admin = await app.AdminClientAsync();
        var filler = new List<string>();
        try
        {
            // Fill the tenant up to its user limit.
            while (true)
            {
                var response = await admin.PostAsJsonAsync("api/users", new { email = NewEmail(), password = "Passw0rd", firstName = "Fill", lastName = "Er" });
                if (!response.IsSuccessStatusCode) break;
                filler.Add((await response.Content.ReadFromJsonAsync<UserDto>())!.Id);
            }
            // The search term only narrows the table; this test needs only the New user button.
            var page = UsersPage(context, "x");
            Click(page, "New user");
            Type(dialogs, "Email address", NewEmail());
            Type(dialogs, "Password", "Passw0rd");
            Type(dialogs, "First name", "One");
            Type(dialogs, "Last name", "Toomany");
            Click(dialogs, "Save");

            dialogs.WaitForAssertion(() => Assert.Contains("has reached its limit", dialogs.Find(".mud-alert").TextContent));
        }
        finally
        {
            // Deletes every filler user whether or not the test passed, freeing the tenant's
            // capacity again. The delete responses are not checked.
            foreach (var id in filler) await admin.DeleteAsync("api/users/" + id);
        }
    }

    [Fact]
    public async Task Roles_page_adds_a_role()
    {
        var (context, dialogs) = await app.SignedInContextAsync();
        await using var _ = context;
        // A random suffix keeps the role name unique across runs.
        var role = "Role" + Guid.NewGuid().ToString("N")[..8];
        var page = context.Render<Roles>();
        // "Admin" in the markup shows the role list has loaded.
        page.WaitForAssertion(() => Assert.Contains("Admin", page.Markup));

        page.Find("button[title='Add role']").Click();
        Type(dialogs, "Role name", role);
        Click(dialogs, "Create");

        page.WaitForAssertion(() => Assert.Contains(role, page.Markup));
        Assert.Contains((await (await app.AdminClientAsync()).GetFromJsonAsync<List<RoleDto>>("api/roles"))!, r => r.Name == role);
    }

    [Fact]
    public async Task Roles_page_grants_a_permission_and_adds_a_member_whose_permissions_follow()
    {
        var (context, _) = await app.SignedInContextAsync();
        await using var __ = context;
        var admin = await app.AdminClientAsync();
        var role = "Role" + Guid.NewGuid().ToString("N")[..8];
        (await admin.PostAsJsonAsync("api/roles", new { name = role })).EnsureSuccessStatusCode();
        var member = await CreateUserAsync(admin, NewEmail());
        var my = "api/permissions/my?userEmail=" + Uri.EscapeDataString(member.Email);
        Assert.Empty((await admin.GetFromJsonAsync<List<string>>(my))!);
        var page = context.Render<Roles>();
        page.WaitForAssertion(() => Assert.Contains(role, page.Markup));

        // Clicking a role's group entry selects it and loads its permissions.
        page.FindAll("div.group").Single(d => d.TextContent.Contains(role)).Click();
        // The Create checkbox is ticked inside WaitForAssertion, because it appears only after the
        // selected role's permissions load.
        page.WaitForAssertion(() => page.FindComponents<MudCheckBox<bool>>().Single(c => c.Instance.Label == "Create").Find("input").Change(true));
        Click(page, "Save changes");
        page.WaitForAssertion(() => Assert.Contains(context.Services.GetRequiredService<ISnackbar>().ShownSnackbars, s => s.Severity == Severity.Success));
        // The role now holds exactly one permission, the workflow Create permission ticked above.
        Assert.Equal(new[] { "Permissions.Workflows.Create" }, await admin.GetFromJsonAsync<List<string>>("api/permissions/" + role));

        // Members are managed on the Users tab. Its autocomplete appears only after the switch,
        // hence the wait.
        page.FindAll(".mud-tab").Single(t => t.TextContent.Contains("Users")).Click();
        page.WaitForState(() => page.FindComponents<MudAutocomplete<UserDto>>().Count == 1);
        var picker = page.FindComponent<MudAutocomplete<UserDto>>();
        // Picks the member by raising the autocomplete's ValueChanged on the renderer's dispatcher
        // instead of typing into it.
        await page.InvokeAsync(() => picker.Instance.ValueChanged.InvokeAsync(member));
        Click(page, "Add");

        page.WaitForAssertion(() => Assert.Contains(member.Email, page.Find("tbody").TextContent));
        // The member had no permissions before, so this one came through the role.
        Assert.Equal(new[] { "Permissions.Workflows.Create" }, await admin.GetFromJsonAsync<List<string>>(my));
        Assert.Contains(role, (await FindAsync(admin, member.Email))!.Roles!);
    }

    [Fact]
    public async Task Definitions_page_adds_a_department_under_a_parent()
    {
        var (context, dialogs) = await app.SignedInContextAsync();
        await using var _ = context;
        var admin = await app.AdminClientAsync();
        var parent = "Dept " + Guid.NewGuid().ToString("N")[..6];
        var child = parent + " Lab";
        // The parent department is created through the API, so it is in the list when the page
        // first loads.
        var created = await (await admin.PostAsJsonAsync("api/definitions", new OrganizationDefinitionDto { Type = "Department", Name = parent }))
            .Content.ReadFromJsonAsync<OrganizationDefinitionDto>();
        var page = context.Render<Definitions>();
        page.WaitForAssertion(() => Assert.Contains(parent, page.Markup));

        Click(page, "New Department");
        Type(dialogs, "Name", child);
        var parentSelect = dialogs.FindComponents<MudSelect<int?>>().Single();
        // The parent is chosen by its Id through the select's ValueChanged.
        await dialogs.InvokeAsync(() => parentSelect.Instance.ValueChanged.InvokeAsync(created!.Id));
        Click(dialogs, "Save");

        // The child's row shows the parent's name.
        page.WaitForAssertion(() => Assert.Contains(parent, Row(page, child).TextContent));
        var saved = (await admin.GetFromJsonAsync<List<OrganizationDefinitionDto>>("api/definitions"))!.Single(d => d.Name == child);
        // The API confirms the stored parent Id, the parent's name and the type.
        Assert.Equal((created!.Id, parent, "Department"), (saved.ParentId, saved.ParentName, saved.Type));
        // The new child is also listed among the departments.
        Assert.Contains(child, (await admin.GetFromJsonAsync<List<string>>("api/organization/departments"))!);
    }

    /// <summary>Signs a fresh user in (the profile is the signed-in user's own) and renders the Profile page.</summary>
    private async Task<(BunitContext, IRenderedComponent<Profile>, UserDto)> ProfileOfNewUserAsync(HttpClient admin)
    {
        var user = await CreateUserAsync(admin, NewEmail());
        (await admin.PutAsJsonAsync("api/users/" + user.Id, new { managerId = "some-manager" })).EnsureSuccessStatusCode();
        var context = app.CreateContext();
        // The page asks for the signed-in user; the app's provider reads the token from the device store.
        context.Services.AddScoped<AuthenticationStateProvider>(_ => new MauiAuthenticationStateProvider(app.App.Services.GetRequiredService<IHttpClientFactory>()));
        var provider = context.Services.GetRequiredService<MauiAuthenticationStateProvider>();
        // A null result means sign-in succeeded, so the Profile page shows this new user.
        Assert.Null(await provider.LoginAsync(user.Email, "Passw0rd"));
        var page = context.Render<Profile>();
        page.WaitForAssertion(() => Assert.Contains(user.Email, page.Markup));
        // The caller owns the returned context and must dispose it.
        return (context, page, user);
    }

    [Fact]
    public async Task Profile_saves_own_details_and_keeps_what_it_does_not_send()
    {
        var admin = await app.AdminClientAsync();
        var (context, page, user) = await ProfileOfNewUserAsync(admin);
        await using var _ = context;

        Type(page, "First name", "Grace");
        Type(page, "Phone", "+1 555 0100");
        Click(page, "Save");

        page.WaitForAssertion(() => Assert.Contains(context.Services.GetRequiredService<ISnackbar>().ShownSnackbars, s => s.Severity == Severity.Success));
        var saved = (await FindAsync(admin, user.Email))!;
        // The registration number and manager are unchanged, although the profile form sent only
        // its own fields.
        Assert.Equal(("Grace", "+1 555 0100", "R-1", "some-manager"), (saved.FirstName, saved.PhoneNumber, saved.RegistrationNumber, saved.ManagerId));
        // Signs the admin back in, so later tests do not run as this profile user.
        await app.SignInAsync(context);
    }

    [Fact]
    public async Task Profile_changes_the_password_and_refuses_a_wrong_current_one()
    {
        var admin = await app.AdminClientAsync();
        var (context, page, user) = await ProfileOfNewUserAsync(admin);
        await using var _ = context;
        var snackbar = context.Services.GetRequiredService<ISnackbar>();

        Type(page, "Current password", "not-my-password");
        Type(page, "New password", "Secret99");
        Type(page, "Confirm new password", "Secret99");
        Click(page, "Change password");
        // A wrong current password fails with this message, and the password stays unchanged.
        page.WaitForAssertion(() => Assert.Contains(snackbar.ShownSnackbars, s => s.Message!.Contains("The current password is incorrect.")));

        // Only the current password is retyped. The new and confirm fields keep the values typed
        // above.
        Type(page, "Current password", "Passw0rd");
        Click(page, "Change password");
        page.WaitForAssertion(() => Assert.Contains(snackbar.ShownSnackbars, s => s.Severity == Severity.Success));

        using var api = new HttpClient { BaseAddress = new Uri(app.ApiAddress) };
        // Afterwards only the new password signs in and the old one is refused.
        Assert.True((await api.PostAsJsonAsync("api/identity/login", new { email = user.Email, password = "Secret99" })).IsSuccessStatusCode);
        Assert.False((await api.PostAsJsonAsync("api/identity/login", new { email = user.Email, password = "Passw0rd" })).IsSuccessStatusCode);
        // Restores the admin sign-in for the rest of the collection.
        await app.SignInAsync(context);
    }
}
