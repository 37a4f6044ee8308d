/*
 * Lets a signed-in user restyle the app's theme: pick a color preset, save the colors as personal
 * preferences, or reset them to the tenant defaults. Users in the Admin or SuperAdmin role who
 * carry a tenant claim can also store the current colors as the tenant's branding. Any user with a
 * tenant claim can upload or delete the tenant logo, both through the "identity" HTTP client. All
 * theme values live on the shared LayoutService; this component writes to it and re-renders
 * whenever the service raises OnMajorUpdate. OnInitializedAsync fills the role flag and tenant id
 * that the tenant-level actions check, and Dispose removes the event subscription.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using MudBlazor;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Resources;
using FendaVio.UI.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace FendaVio.UI.Pages.Admin
{
    [Authorize]
    public partial class ThemeSettings : IDisposable
    {
        [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
        [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        [Inject] private IHttpClientFactory HttpClientFactory { get; set; } = default!;
        [Inject] private LayoutService LayoutService { get; set; } = default!;

        /// <summary>
        /// True only while OnLogoFileSelected is sending a file; its finally block clears it, so a
        /// failed upload cannot leave it set.
        /// </summary>
        private bool _isUploadingLogo;
        /// <summary>
        /// Set from the Admin or SuperAdmin role, but only SaveAsTenantDefaults checks it; the logo
        /// actions need just a tenant id.
        /// </summary>
        private bool _isAdmin;
        /// <summary>
        /// Stays null when the TenantId claim is missing or is not a valid Guid, and then every
        /// tenant-level action returns early.
        /// </summary>
        private Guid? _currentTenantId;

        /// <summary>
        /// Each entry is a display name followed by ten colors in the positional order of
        /// PresetTheme; ApplyPreset copies them onto LayoutService.
        /// </summary>
        private readonly List<PresetTheme> _presets = new()
        {
            new("Kurumsal Mavi", "#3f51b5", "#f50057", "#4caf50", "#ff9800", "#f44336", "#2196f3", "#f5f6fa", "#030712", "#ffffff", "#1f2937"),
            new("Doğa Yeşili", "#2e7d32", "#ff6f00", "#43a047", "#ffa726", "#ef5350", "#29b6f6", "#f1f8e9", "#0a1f0a", "#ffffff", "#1b2e1b"),
            new("Mor Zarafet", "#7b1fa2", "#ff4081", "#66bb6a", "#ffa726", "#ef5350", "#42a5f5", "#faf5ff", "#120820", "#ffffff", "#2d1f3d"),
            new("Sunset Orange", "#e65100", "#ad1457", "#388e3c", "#f9a825", "#c62828", "#0277bd", "#fff3e0", "#1a0a00", "#ffffff", "#2d1a0a"),
            new("Okyanus", "#006064", "#f06292", "#00897b", "#ffb74d", "#e53935", "#039be5", "#e0f7fa", "#001a1c", "#ffffff", "#0a2e30"),
            new("Gece Yarısı", "#1a237e", "#ff1744", "#00c853", "#ffab00", "#d50000", "#2979ff", "#e8eaf6", "#000014", "#ffffff", "#0d1442"),
            new("Rose Gold", "#b71c1c", "#c2185b", "#2e7d32", "#ef6c00", "#c62828", "#1565c0", "#fce4ec", "#1a0000", "#ffffff", "#2d0a0a"),
            new("Minimalist", "#212121", "#757575", "#4caf50", "#ff9800", "#f44336", "#2196f3", "#fafafa", "#121212", "#ffffff", "#1e1e1e"),
            new("Turkuaz", "#00838f", "#e91e63", "#43a047", "#ff8f00", "#e53935", "#1e88e5", "#e0f2f1", "#001215", "#ffffff", "#0a2a2d"),
            new("Amber", "#ff6f00", "#d81b60", "#388e3c", "#fbc02d", "#c62828", "#1976d2", "#fff8e1", "#1a0f00", "#ffffff", "#2d1f0a"),
            new("İndigo", "#283593", "#ec407a", "#66bb6a", "#ffa726", "#ef5350", "#42a5f5", "#e8eaf6", "#050a20", "#ffffff", "#151c3d"),
            new("Teal", "#00695c", "#f48fb1", "#4caf50", "#ffca28", "#ef5350", "#29b6f6", "#e0f2f1", "#001a15", "#ffffff", "#0a2d28")
        };

        /// <summary>
        /// All parameters are strings, so swapping two arguments in a preset entry compiles fine
        /// but silently moves a color to the wrong slot.
        /// </summary>
        private record PresetTheme(
            string Name, string PrimaryColor, string SecondaryColor, string SuccessColor, 
            string WarningColor, string ErrorColor, string InfoColor,
            string BackgroundLight, string BackgroundDark, string SurfaceLight, string SurfaceDark);

        protected override async Task OnInitializedAsync()
        {
            // Subscribed before the first await, and paired with the unsubscribe in Dispose.
            LayoutService.OnMajorUpdate += HandleThemeUpdate;
            var authState = await AuthStateProvider.GetAuthenticationStateAsync();
            var user = authState.User;
            
            _isAdmin = user.IsInRole("Admin") || user.IsInRole("SuperAdmin");
            var tenantClaim = user.FindFirst("TenantId");
            // TryParse means a malformed claim leaves the tenant id null instead of throwing
            // during initialization.
            if (tenantClaim != null && Guid.TryParse(tenantClaim.Value, out var tenantId))
            {
                _currentTenantId = tenantId;
            }
        }

        /// <summary>
        /// The event may be raised outside the renderer's synchronization context, so
        /// StateHasChanged is marshalled through InvokeAsync.
        /// </summary>
        private void HandleThemeUpdate() => InvokeAsync(StateHasChanged);

        public void Dispose()
        {
            // Without this the service would keep a reference to the disposed component and keep
            // calling its handler.
            LayoutService.OnMajorUpdate -= HandleThemeUpdate;
        }

        private void ApplyPreset(PresetTheme preset)
        {
            // Only updates the in-memory LayoutService; nothing is persisted until SavePreferences
            // or SaveAsTenantDefaults runs.
            LayoutService.PrimaryColor = preset.PrimaryColor;
            LayoutService.SecondaryColor = preset.SecondaryColor;
            LayoutService.SuccessColor = preset.SuccessColor;
            LayoutService.WarningColor = preset.WarningColor;
            LayoutService.ErrorColor = preset.ErrorColor;
            LayoutService.InfoColor = preset.InfoColor;
            LayoutService.BackgroundLight = preset.BackgroundLight;
            LayoutService.BackgroundDark = preset.BackgroundDark;
            LayoutService.SurfaceLight = preset.SurfaceLight;
            LayoutService.SurfaceDark = preset.SurfaceDark;
            // Presets carry no app bar colors, so the app bar reuses the surface colors for light
            // and dark modes.
            LayoutService.AppbarBackgroundLight = preset.SurfaceLight;
            LayoutService.AppbarBackgroundDark = preset.SurfaceDark;
            // Text colors are the same for every preset because PresetTheme has no fields for
            // them.
            LayoutService.TextPrimaryLight = "#111827";
            LayoutService.TextSecondaryLight = "#4b5563";
            LayoutService.TextPrimaryDark = "#f9fafb";
            LayoutService.TextSecondaryDark = "#9ca3af";

            // The preset name fills the first placeholder of the localized message.
            Snackbar.Add(string.Format(Loc["ThemeSettings_PresetApplied"].ToString(), preset.Name), Severity.Info);
        }

        private async Task SavePreferences()
        {
            // The success message appears only after the save completes; if the save throws, no
            // message is shown and the exception propagates.
            await LayoutService.SaveUserPreferencesAsync(JSRuntime);
            Snackbar.Add(Loc["ThemeSettings_PreferencesSaved"], Severity.Success);
        }

        private async Task ResetToDefaults()
        {
            await LayoutService.ResetToTenantDefaultsAsync(JSRuntime);
            Snackbar.Add(Loc["ThemeSettings_ResetSuccess"], Severity.Info);
        }

        private async Task SaveAsTenantDefaults()
        {
            // Both an admin role and a parsed tenant id are required; if either is missing, the
            // user sees an unauthorized message and no request is sent.
            if (!_isAdmin || !_currentTenantId.HasValue)
            {
                Snackbar.Add(Loc["Common_Unauthorized"], Severity.Error);
                return;
            }

            try
            {
                // Sends whatever LayoutService currently holds, including BorderRadius, which
                // presets never set; the logo URL is not part of this payload.
                var brandingDto = new TenantBrandingDto
                {
                    TenantId = _currentTenantId.Value,
                    PrimaryColor = LayoutService.PrimaryColor,
                    SecondaryColor = LayoutService.SecondaryColor,
                    BackgroundLight = LayoutService.BackgroundLight,
                    BackgroundDark = LayoutService.BackgroundDark,
                    SurfaceLight = LayoutService.SurfaceLight,
                    SurfaceDark = LayoutService.SurfaceDark,
                    AppbarBackgroundLight = LayoutService.AppbarBackgroundLight,
                    AppbarBackgroundDark = LayoutService.AppbarBackgroundDark,
                    TextPrimaryLight = LayoutService.TextPrimaryLight,
                    TextPrimaryDark = LayoutService.TextPrimaryDark,
                    TextSecondaryLight = LayoutService.TextSecondaryLight,
                    TextSecondaryDark = LayoutService.TextSecondaryDark,
                    InfoColor = LayoutService.InfoColor,
                    SuccessColor = LayoutService.SuccessColor,
                    WarningColor = LayoutService.WarningColor,
                    ErrorColor = LayoutService.ErrorColor,
                    BorderRadius = LayoutService.BorderRadius
                };

                var client = HttpClientFactory.CreateClient("identity");
                // A non-success status only produces a generic save error, while network or
                // serialization exceptions are caught below.
                var response = await client.PutAsJsonAsync("api/identity/branding", brandingDto);

                if (response.IsSuccessStatusCode)
                {
                    Snackbar.Add(Loc["ThemeSettings_TenantDefaultsSaved"], Severity.Success);
                }
                else
                {
                    Snackbar.Add(Loc["Common_SaveError"], Severity.Error);
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add($"{Loc["Common_Error"]}: {ex.Message}", Severity.Error);
            }
        }

        private async Task OnLogoFileSelected(InputFileChangeEventArgs e)
        {
            // Returns silently, with no message, when the user has no tenant.
            if (_currentTenantId == null) return;

            var file = e.File;
            if (file == null) return;

            // 2 * 1024 * 1024 is 2,097,152 bytes; larger files are rejected here, before any data
            // is read.
            if (file.Size > 2 * 1024 * 1024)
            {
                Snackbar.Add(Loc["ThemeSettings_FileSizeError"], Severity.Error);
                return;
            }

            _isUploadingLogo = true;
            // Renders the uploading state immediately, before the awaits below yield control.
            StateHasChanged();

            try
            {
                using var content = new MultipartFormDataContent();
                // The same limit is passed here, and OpenReadStream throws if the stream turns out
                // to be larger.
                using var stream = file.OpenReadStream(maxAllowedSize: 2 * 1024 * 1024);
                using var ms = new MemoryStream();
                // The whole file, at most 2 MiB, is buffered in memory so it can be sent as a byte
                // array part.
                await stream.CopyToAsync(ms);
                ms.Position = 0;
                var fileContent = new ByteArrayContent(ms.ToArray());
                fileContent.Headers.ContentType = new MediaTypeHeaderValue(file.ContentType);
                // The multipart field is named "file" and keeps the original file name.
                content.Add(fileContent, "file", file.Name);

                var client = HttpClientFactory.CreateClient("identity");
                var response = await client.PostAsync($"api/identity/branding/{_currentTenantId}/logo", content);

                if (response.IsSuccessStatusCode)
                {
                    // The GET path order is logo/{id}, unlike the upload path {id}/logo. The t
                    // query value, such as t=1700000000, changes the URL on each upload so a
                    // cached image is not reused. This assumes the client has a BaseAddress; if it
                    // does not, the exception is caught below.
                    LayoutService.LogoUrl = new Uri(client.BaseAddress!, $"api/identity/branding/logo/{_currentTenantId}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}").ToString();
                    Snackbar.Add(Loc["ThemeSettings_LogoUploaded"], Severity.Success);
                }
                else
                {
                    // The server's response body is appended to the error message as returned.
                    var errorMsg = await response.Content.ReadAsStringAsync();
                    Snackbar.Add($"{Loc["ThemeSettings_LogoUploadError"]}: {errorMsg}", Severity.Error);
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add($"{Loc["Common_Error"]}: {ex.Message}", Severity.Error);
            }
            finally
            {
                // Runs on success, error status and exception alike, so the upload flag is always
                // cleared.
                _isUploadingLogo = false;
                StateHasChanged();
            }
        }

        private async Task DeleteLogo()
        {
            // Like the upload, this returns silently when there is no tenant id.
            if (_currentTenantId == null) return;

            try
            {
                var client = HttpClientFactory.CreateClient("identity");
                var response = await client.DeleteAsync($"api/identity/branding/{_currentTenantId}/logo");

                if (response.IsSuccessStatusCode)
                {
                    // LogoUrl is cleared only after the server confirms the delete, so a failed
                    // request leaves the current logo in place.
                    LayoutService.LogoUrl = null;
                    Snackbar.Add(Loc["ThemeSettings_LogoDeleted"], Severity.Success);
                }
                else
                {
                    Snackbar.Add(Loc["ThemeSettings_LogoDeleteError"], Severity.Error);
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add($"{Loc["Common_Error"]}: {ex.Message}", Severity.Error);
            }
        }
    }
}
