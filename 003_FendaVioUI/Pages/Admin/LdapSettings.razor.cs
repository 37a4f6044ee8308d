/*
 * Loads the LDAP settings from the identity API as a flat list of key/value records, copies them
 * into a typed view model that the form binds to, and posts the edited values back as one batch.
 * Loading runs once when the component initializes. Both directions share the single LdapConfig
 * instance, and the Loading and Saving flags are raised for the duration of each HTTP call.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using MudBlazor;
using System.Net.Http.Json;
using System.Text.Json;
using FendaVio.Shared.Resources;
using FendaVio.Shared.Models;
using System.Collections.Generic;


namespace FendaVio.UI.Pages.Admin;

[Authorize]
[Authorize(Roles = "SuperAdmin, Admin")]
[Route("/admin/settings/ldap")]
public partial class LdapSettings
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IHttpClientFactory HttpClientFactory { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;

    /// <summary>
    /// Starts true so the page shows its loading state before the first fetch has finished.
    /// </summary>
    private bool Loading = true;
    private bool Saving = false;

    /// <summary>
    /// A single instance that load and save both work on; MapToLdapViewModel overwrites its fields
    /// in place rather than replacing the object.
    /// </summary>
    private LdapSettingsViewModel LdapConfig = new();

    /// <summary>
    /// Until a load fills it, the form shows these defaults: disabled, port 389 and no SSL.
    /// </summary>
    public class LdapSettingsViewModel
    {
        public bool Enabled { get; set; } = false;
        public string Host { get; set; } = "";
        public int Port { get; set; } = 389;
        public bool UseSsl { get; set; } = false;
        public string BaseDn { get; set; } = "";
        public string? AdminDn { get; set; }
        public string? AdminPassword { get; set; }
        public string SearchFilter { get; set; } = "";
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadSettings();
    }

    private async Task LoadSettings()
    {
        Loading = true;
        try
        {
            var client = HttpClientFactory.CreateClient("identity");
            // A null response body becomes an empty list, so every field falls back to its
            // default.
            var settings = await client.GetFromJsonAsync<List<SystemSetting>>("api/identity/settings/category/LdapSettings") ?? new List<SystemSetting>();
            MapToLdapViewModel(settings);
        }
        catch (Exception ex)
        {
            // Network, HTTP and parse errors all land here; fields mapped before a parse failure
            // keep their new values.
            Snackbar.Add($"{Loc["EmailSettings_LoadError"].ToString()}: {ex.Message}", Severity.Error);
        }
        finally
        {
            Loading = false;
        }
    }

    private async Task SaveLdapSettings()
    {
        Saving = true;
        try
        {
            var client = HttpClientFactory.CreateClient("identity");
            var settingsToSave = MapFromLdapViewModel();

            var response = await client.PostAsJsonAsync("api/identity/settings/batch", settingsToSave);
            // Turns a non-success status into an exception, so a rejected save is reported as an
            // error instead of as a success.
            response.EnsureSuccessStatusCode();

            Snackbar.Add(Loc["LdapSettings_SaveSuccess"], Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"{Loc["EmailSettings_SaveError"].ToString()}: {ex.Message}", Severity.Error);
        }
        finally
        {
            Saving = false;
        }
    }

    /// <summary>
    /// Each key is matched exactly and the first match wins. A missing key gives the default, so a
    /// list with no Port record yields "389" and then 389. A malformed value such as "yes" for
    /// Enabled makes bool.Parse throw, which stops the mapping at that field.
    /// </summary>
    private void MapToLdapViewModel(List<SystemSetting> settings)
    {
        LdapConfig.Enabled = bool.Parse(settings.FirstOrDefault(s => s.Key == "LdapSettings:Enabled")?.Value ?? "false");
        LdapConfig.Host = settings.FirstOrDefault(s => s.Key == "LdapSettings:Host")?.Value ?? "";
        LdapConfig.Port = int.Parse(settings.FirstOrDefault(s => s.Key == "LdapSettings:Port")?.Value ?? "389");
        LdapConfig.UseSsl = bool.Parse(settings.FirstOrDefault(s => s.Key == "LdapSettings:UseSsl")?.Value ?? "false");
        LdapConfig.BaseDn = settings.FirstOrDefault(s => s.Key == "LdapSettings:BaseDn")?.Value ?? "";
        LdapConfig.AdminDn = settings.FirstOrDefault(s => s.Key == "LdapSettings:AdminDn")?.Value ?? "";
        LdapConfig.AdminPassword = settings.FirstOrDefault(s => s.Key == "LdapSettings:AdminPassword")?.Value ?? "";
        LdapConfig.SearchFilter = settings.FirstOrDefault(s => s.Key == "LdapSettings:SearchFilter")?.Value ?? "";
    }

    /// <summary>
    /// Builds one record per field, all in the same category. bool.ToString yields "True" or
    /// "False", which bool.Parse reads back regardless of case, so these values round-trip. A null
    /// DN or password is sent as an empty string, and only the password is marked IsEncrypted.
    /// </summary>
    private List<SystemSetting> MapFromLdapViewModel()
    {
        return new List<SystemSetting>
        {
            new SystemSetting { Key = "LdapSettings:Enabled", Value = LdapConfig.Enabled.ToString(), Category = "LdapSettings" },
            new SystemSetting { Key = "LdapSettings:Host", Value = LdapConfig.Host, Category = "LdapSettings" },
            new SystemSetting { Key = "LdapSettings:Port", Value = LdapConfig.Port.ToString(), Category = "LdapSettings" },
            new SystemSetting { Key = "LdapSettings:UseSsl", Value = LdapConfig.UseSsl.ToString(), Category = "LdapSettings" },
            new SystemSetting { Key = "LdapSettings:BaseDn", Value = LdapConfig.BaseDn, Category = "LdapSettings" },
            new SystemSetting { Key = "LdapSettings:AdminDn", Value = LdapConfig.AdminDn ?? "", Category = "LdapSettings" },
            new SystemSetting { Key = "LdapSettings:AdminPassword", Value = LdapConfig.AdminPassword ?? "", Category = "LdapSettings", IsEncrypted = true },
            new SystemSetting { Key = "LdapSettings:SearchFilter", Value = LdapConfig.SearchFilter, Category = "LdapSettings" }
        };
    }

}
