/*
 * Drives the Login, ForgotPassword and Routes components in bUnit contexts and checks the result
 * in three places: the rendered markup, the authentication state provider and secure storage, and
 * the admin API. Each test makes its own context with CreateContext and disposes it through await
 * using.
 */
using System.Net.Http.Json;
using FendaVio.App.Components;
using FendaVio.App.Components.Pages;
using FendaVio.App.Services;
using FendaVio.UI.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;

namespace FendaVio.Tests;

/// <summary>
/// xUnit gives every class in this collection the same AppFixture instance and does not run them in
/// parallel with each other, so all these tests share one app and its data.
/// </summary>
[Collection(nameof(AppCollection))]
public class SignInTests(AppFixture app)
{
    /// <summary>
    /// Relies on the email input being first and the password input second. It submits without
    /// waiting, so callers must use WaitForAssertion for anything that sign-in changes
    /// asynchronously.
    /// </summary>
    private static void Fill(IRenderedComponent<Login> page, string email, string password)
    {
        page.FindAll("input")[0].Change(email);
        page.FindAll("input")[1].Change(password);
        page.Find("form").Submit();
    }

    [Fact]
    public async Task Login_page_signs_in_and_returns_to_the_page_asked_for()
    {
        await using var context = app.CreateContext();
        var navigation = context.Services.GetRequiredService<NavigationManager>();
        // The returnUrl is an absolute URL escaped into the query. After sign-in the page should
        // navigate exactly there, which is why the check compares against BaseUri + "tasks".
        navigation.NavigateTo("/login?returnUrl=" + Uri.EscapeDataString(navigation.BaseUri + "tasks"));
        var page = context.Render<Login>();

        Fill(page, AppFixture.AdminEmail, AppFixture.AdminPassword);

        page.WaitForAssertion(() => Assert.Equal(navigation.BaseUri + "tasks", navigation.Uri));
        var state = await context.Services.GetRequiredService<AuthenticationStateProvider>().GetAuthenticationStateAsync();
        Assert.Equal(AppFixture.AdminEmail, state.User.Identity!.Name);
        Assert.True(state.User.IsInRole("SuperAdmin"));
        Assert.Equal("FendaVio Demo", state.User.FindFirst("TenantName")!.Value);
        Assert.NotNull(state.User.FindFirst(MauiAuthenticationStateProvider.TokenClaimType));
    }

    [Fact]
    public async Task Wrong_password_shows_the_reason_and_stays_signed_out()
    {
        await using var context = app.CreateContext();
        // Signs out first, so the signed-out assertion below cannot depend on a sign-in left
        // behind by another test sharing the fixture.
        context.Services.GetRequiredService<MauiAuthenticationStateProvider>().Logout();
        var page = context.Render<Login>();

        Fill(page, AppFixture.AdminEmail, "wrong-password");

        page.WaitForAssertion(() => Assert.Contains("Invalid email or password", page.Find(".mud-alert").TextContent));
        var state = await context.Services.GetRequiredService<AuthenticationStateProvider>().GetAuthenticationStateAsync();
        Assert.False(state.User.Identity!.IsAuthenticated);
    }

    [Fact]
    public async Task Sign_out_forgets_the_token_and_pages_send_to_login()
    {
        await using var context = app.CreateContext();
        var provider = await app.SignInAsync(context);

        // MainLayout and the host's /account/logout find Logout by reflection.
        provider.GetType().GetMethod("Logout")!.Invoke(provider, null);

        // After Logout, the token must be gone from the device's secure storage and not just from
        // memory.
        Assert.Null(await SecureStorage.Default.GetAsync(MauiAuthenticationStateProvider.TokenKey));
        var navigation = context.Services.GetRequiredService<NavigationManager>();
        // Rendering Routes while signed out should redirect to the login page. StartsWith is used
        // because the escaped returnUrl part depends on the URI the context was at.
        context.Render<Routes>();
        Assert.StartsWith(navigation.BaseUri + "login?returnUrl=", navigation.Uri);
    }

    [Fact]
    public async Task Forgot_password_logs_an_email_with_a_reset_link()
    {
        await using var context = app.CreateContext();
        var page = context.Render<ForgotPassword>();

        page.Find("input").Change(AppFixture.AdminEmail);
        page.Find("form").Submit();

        // No filled error alert means the request was accepted. The admin API's email log is then
        // searched for a message to the admin whose body holds a reset link.
        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".mud-alert-filled-error")));
        var admin = await app.AdminClientAsync();
        // Entries are read as dictionaries, so the "to" and "body" fields are looked up by their
        // JSON names.
        var logs = await admin.GetFromJsonAsync<List<Dictionary<string, object>>>("api/email-logs");
        Assert.Contains(logs!, l => l["to"].ToString() == AppFixture.AdminEmail && l["body"].ToString()!.Contains("reset-password?token="));
    }
}
