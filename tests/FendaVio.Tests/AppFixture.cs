using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using FendaVio.App;
using FendaVio.App.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using MudBlazor;
using MudBlazor.Services;

namespace FendaVio.Tests;

/// <summary>
/// Starts the API stand-in on a free loopback port and builds the app's services through MauiProgram, with
/// api_base_address pointed at it and the device's storage in a folder of its own.
/// </summary>
public sealed class AppFixture : IAsyncLifetime
{
    public const string AdminEmail = "admin@company.example";
    public const string AdminPassword = "Admin123!";

    private readonly string _dataFolder = Path.Combine(Path.GetTempPath(), "fendavio-tests-" + Guid.NewGuid().ToString("N"));
    public string ApiAddress { get; private set; } = "";
    public MauiApp App { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        ApiAddress = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        // Runs the API's own entry point in-process with --urls. A background thread keeps it from
        // holding the test process open after the run.
        var entryPoint = typeof(FendaVio.Api.Store).Assembly.EntryPoint!;
        new Thread(() => entryPoint.Invoke(null, new object[] { new[] { "--urls", ApiAddress } })) { IsBackground = true }.Start();
        using var probe = new HttpClient();
        // Polls the branding endpoint until it answers: about 100 tries, 100 ms apart. After the
        // last try the HttpRequestException escapes and the fixture fails.
        for (var i = 0; ; i++)
        {
            try { (await probe.GetAsync(ApiAddress + "/api/identity/branding")).EnsureSuccessStatusCode(); break; }
            catch (HttpRequestException) when (i < 100) { await Task.Delay(100); }
        }

        // Must be set before CreateMauiApp, which reads the args. The fresh data folder keeps each
        // run's device storage apart.
        MauiApp.Args = new[] { "--Maui:DataFolder=" + _dataFolder, "--Preferences:api_base_address=" + ApiAddress };
        App = MauiProgram.CreateMauiApp();
    }

    /// <summary>A bUnit context whose services fall back on the app's, within one app scope, as a page has them.</summary>
    public BunitContext CreateContext()
    {
        BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(10); // pages wait on the API stand-in
        var context = new BunitContext();
        // Loose mode answers JS calls no test has set up with defaults instead of throwing.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        // One app scope for the whole context, so the page and the test's sign-in share the same
        // scoped services.
        var scope = App.Services.CreateScope().ServiceProvider;
        context.Services.AddMudServices();
        // bUnit stands in for authentication and authorization; the app's own provider and policies take over.
        context.Services.AddSingleton(scope.GetRequiredService<AuthenticationStateProvider>());
        context.Services.AddSingleton(scope.GetRequiredService<IAuthorizationService>());
        context.Services.AddSingleton(scope.GetRequiredService<IAuthorizationPolicyProvider>());
        context.Services.AddCascadingAuthenticationState();
        // Any service bUnit has not registered is resolved from the app's scope.
        context.Services.AddFallbackServiceProvider(scope);
        return context;
    }

    /// <summary>Signs the admin in through the app's provider, as the login page does.</summary>
    public async Task<MauiAuthenticationStateProvider> SignInAsync(BunitContext context)
    {
        var provider = context.Services.GetRequiredService<MauiAuthenticationStateProvider>();
        // LoginAsync answering null means the sign-in succeeded.
        Assert.Null(await provider.LoginAsync(AdminEmail, AdminPassword));
        return provider;
    }

    /// <summary>A signed-in admin's context with the providers that the pages' dialogs and popovers render into.</summary>
    public async Task<(BunitContext Context, IRenderedComponent<MudDialogProvider> Dialogs)> SignedInContextAsync()
    {
        var context = CreateContext();
        await SignInAsync(context);
        context.Render<MudPopoverProvider>();
        return (context, context.Render<MudDialogProvider>());
    }

    /// <summary>An HttpClient on the API stand-in, signed in as the admin.</summary>
    public async Task<HttpClient> AdminClientAsync()
    {
        var client = new HttpClient { BaseAddress = new Uri(ApiAddress) };
        var login = await client.PostAsJsonAsync("api/identity/login", new { Email = AdminEmail, Password = AdminPassword });
        // The login response carries the bearer token under "token".
        var token = (await login.Content.ReadFromJsonAsync<Dictionary<string, object>>())!["token"].ToString();
        client.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return client;
    }

    public async Task DisposeAsync()
    {
        await App.DisposeAsync();
        // A folder that is missing or still locked throws an IOException. That must not fail
        // teardown.
        try { Directory.Delete(_dataFolder, recursive: true); } catch (IOException) { }
    }
}

[CollectionDefinition(nameof(AppCollection))]
public sealed class AppCollection : ICollectionFixture<AppFixture>
{
}
