using FendaVio.App.Services;
using Microsoft.AspNetCore.Components.Authorization;
using MudBlazor;
using MudBlazor.Services;
using FendaVio.UI.Services;
using FendaVio.Shared.Services;
using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace FendaVio.App;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
            });

        builder.Services.AddMauiBlazorWebView();
        builder.Services.AddBlazorWebViewDeveloperTools();
        builder.Services.AddMudServices(config =>
        {
            config.SnackbarConfiguration.PositionClass = Defaults.Classes.Position.BottomCenter;
            config.SnackbarConfiguration.PreventDuplicates = true;
            config.SnackbarConfiguration.NewestOnTop = true;
            config.SnackbarConfiguration.ShowCloseIcon = true;
            config.SnackbarConfiguration.VisibleStateDuration = 3500;
            config.SnackbarConfiguration.HideTransitionDuration = 300;
            config.SnackbarConfiguration.ShowTransitionDuration = 300;
            config.SnackbarConfiguration.SnackbarVariant = Variant.Filled;
            config.SnackbarConfiguration.MaxDisplayedSnackbars = 3;
        });
        builder.Services.AddAuthorizationCore();
        builder.Services.AddCascadingAuthenticationState();
        builder.Services.AddScoped<AuthenticationStateProvider, MauiAuthenticationStateProvider>();
        builder.Services.AddScoped(sp => (MauiAuthenticationStateProvider)sp.GetRequiredService<AuthenticationStateProvider>());
        builder.Services.AddSingleton<ToastService>();
        builder.Services.AddSingleton<RealTimeNotificationService>();
        builder.Services.AddScoped<LayoutService>();
        builder.Services.AddScoped<IDeviceService, DeviceService>();
        builder.Services.AddScoped<IAuditReaderService, AuditReaderService>();
        builder.Services.AddScoped<ISettingsService, SettingsService>();
        builder.Services.AddScoped<ISettingsRepository, SettingsRepository>();
        builder.Services.AddScoped<ITenantService, TenantService>();
        builder.Services.AddDistributedMemoryCache();

        // Register the message handlers
        builder.Services.AddScoped<AuthorizationHeaderHandler>();
        builder.Services.AddTransient<ResilientHttpHandler>();

        // Named clients for each API
        builder.Services.AddHttpClient("identity", client =>
        {
            var baseAddress = Preferences.Default.Get("api_base_address", "https://api.workflow.example");
            client.BaseAddress = new Uri(baseAddress);
        })
        .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = ValidateServerCertificate
        })
        .AddHttpMessageHandler<AuthorizationHeaderHandler>() // First (Outer): Add Auth
        .AddHttpMessageHandler<ResilientHttpHandler>();      // Second (Inner): Resilience

        builder.Services.AddHttpClient("workflow", client =>
        {
            var baseAddress = Preferences.Default.Get("api_base_address", "https://api.workflow.example");
            client.BaseAddress = new Uri(baseAddress);
        })
        .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = ValidateServerCertificate
        })
        .AddHttpMessageHandler<AuthorizationHeaderHandler>()
        .AddHttpMessageHandler<ResilientHttpHandler>();

        builder.Services.AddHttpClient("reporting", client =>
        {
            var baseAddress = Preferences.Default.Get("api_base_address", "https://api.workflow.example");
            client.BaseAddress = new Uri(baseAddress);
        })
        .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = ValidateServerCertificate
        })
        .AddHttpMessageHandler<AuthorizationHeaderHandler>()
        .AddHttpMessageHandler<ResilientHttpHandler>();

        builder.Services.AddHttpClient("account", client =>
        {
            var baseAddress = Preferences.Default.Get("api_base_address", "https://api.workflow.example");
            client.BaseAddress = new Uri(baseAddress);
        })
        .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = ValidateServerCertificate
        })
        .AddHttpMessageHandler<AuthorizationHeaderHandler>()
        .AddHttpMessageHandler<ResilientHttpHandler>();


        // Default HttpClient for other services
        builder.Services.AddScoped(sp => new HttpClient
        {
            BaseAddress = new Uri(Preferences.Default.Get("api_base_address", "https://api.workflow.example"))
        });

        builder.Services.AddLocalization();

        // Restore Localization State
        var savedLang = Preferences.Default.Get("App-Culture", "en-US");
        var culture = new System.Globalization.CultureInfo(savedLang);
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;

        return builder.Build();
    }

    private static bool ValidateServerCertificate(HttpRequestMessage message, X509Certificate2? cert, X509Chain? chain, SslPolicyErrors errors)
    {
#if DEBUG
        // Development builds accept the self-signed certificate of the local container
        return true;
#else
        return errors == SslPolicyErrors.None;
#endif
    }
}
