/*
 * Admin page for SMTP settings stored as system settings in the EmailSettings category. On load it
 * reads the category's rows and maps each "EmailSettings:<name>" key onto the view model, using
 * defaults for missing or unparsable values. On save it posts all seven values in one batch.
 * Errors appear as snackbar messages.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using MudBlazor;
using System.Net.Http.Json;
using FendaVio.Shared.Resources;
using FendaVio.Shared.Models;

namespace FendaVio.UI.Pages.Admin;

[Authorize(Roles = "SuperAdmin, Admin")]
[Route("/admin/settings/email")]
public partial class EmailSettings
{
    /// <summary>
    /// Both the category in the URL and the key prefix come from this value, so changing it
    /// detaches the page from rows already stored.
    /// </summary>
    private const string Category = "EmailSettings";

    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IHttpClientFactory HttpClientFactory { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;

    private bool Loading = true;
    private bool Saving = false;

    private EmailSettingsViewModel EmailConfig = new();

    public class EmailSettingsViewModel
    {
        public string SmtpHost { get; set; } = "";
        public int SmtpPort { get; set; } = 587;
        public bool EnableSsl { get; set; } = true;
        public string UserName { get; set; } = "";
        public string Password { get; set; } = "";
        public string FromAddress { get; set; } = "";
        public string FromName { get; set; } = "";
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var client = HttpClientFactory.CreateClient("identity");
            var settings = await client.GetFromJsonAsync<List<SystemSetting>>($"api/identity/settings/category/{Category}") ?? new();
            // Keys match exactly, so SmtpHost is looked up as "EmailSettings:SmtpHost", and the
            // first matching row wins.
            string? Get(string name) => settings.FirstOrDefault(s => s.Key == $"{Category}:{name}")?.Value;
            EmailConfig.SmtpHost = Get("SmtpHost") ?? "";
            // A missing or non-numeric port such as "abc" falls back to 587.
            EmailConfig.SmtpPort = int.TryParse(Get("SmtpPort"), out var port) ? port : 587;
            // SSL stays on unless the stored text parses as a bool: "False" gives false, while a
            // missing value or "no" gives true.
            EmailConfig.EnableSsl = !bool.TryParse(Get("EnableSsl"), out var ssl) || ssl;
            EmailConfig.UserName = Get("UserName") ?? "";
            EmailConfig.Password = Get("Password") ?? "";
            EmailConfig.FromAddress = Get("FromAddress") ?? "";
            EmailConfig.FromName = Get("FromName") ?? "";
        }
        catch (Exception ex)
        {
            Snackbar.Add($"{Loc["EmailSettings_LoadError"]}: {ex.Message}", Severity.Error);
        }
        finally
        {
            Loading = false;
        }
    }

    private async Task SaveEmailSettings()
    {
        Saving = true;
        try
        {
            // Only Key, Value and Category are set; all other members keep their defaults.
            SystemSetting Setting(string name, string value) => new() { Key = $"{Category}:{name}", Value = value, Category = Category };
            var settings = new List<SystemSetting>
            {
                Setting("SmtpHost", EmailConfig.SmtpHost),
                Setting("SmtpPort", EmailConfig.SmtpPort.ToString()),
                Setting("EnableSsl", EmailConfig.EnableSsl.ToString()),
                Setting("UserName", EmailConfig.UserName),
                Setting("Password", EmailConfig.Password),
                Setting("FromAddress", EmailConfig.FromAddress),
                Setting("FromName", EmailConfig.FromName),
            };
            var response = await HttpClientFactory.CreateClient("identity").PostAsJsonAsync("api/identity/settings/batch", settings);
            // A non-success status throws into the catch, so the success message appears only
            // after the server has accepted the batch.
            response.EnsureSuccessStatusCode();
            Snackbar.Add(Loc["EmailSettings_SaveSuccess"], Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"{Loc["EmailSettings_SaveError"]}: {ex.Message}", Severity.Error);
        }
        finally
        {
            Saving = false;
        }
    }
}
