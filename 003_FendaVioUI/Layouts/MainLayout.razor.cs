/*
 * Provides the signed-in app shell. At initialization it hooks injected services to event handlers
 * and keeps a notification badge count, fed both by a server poll every 30 seconds and by
 * real-time pushes. On native builds it checks the app version and registers or unregisters a push
 * token. Theme state lives in LayoutService: after the first render the component settles dark
 * mode, loads tenant branding and then user preferences, and pushes the resulting colors into a
 * MudTheme and into CSS custom properties on the document root through a JavaScript eval. A header
 * search fetches the user's tasks and workflow instances once and filters those cached lists on
 * each keystroke. Dispose detaches every handler subscribed in OnInitialized and stops the timer.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using MudBlazor;
using MudBlazor.Utilities;
using FendaVio.UI.Services;
using FendaVio.Shared.Dtos;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using FendaVio.Shared.Resources;
using Microsoft.Extensions.Localization;

namespace FendaVio.UI.Layouts;

[Authorize]
public partial class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject] private RealTimeNotificationService RealTimeNotificationService { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    /// <summary>
    /// Two named clients are used, "identity" for version checks and device tokens and "workflow"
    /// for notifications and search data, so both names must be registered with the factory.
    /// </summary>
    [Inject] private IHttpClientFactory HttpClientFactory { get; set; } = null!;
    [Inject] private IDeviceService DeviceService { get; set; } = null!;
    [Inject] private LayoutService LayoutService { get; set; } = null!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = null!;

    /// <summary>
    /// Stays null until something assigns it; OnAfterRenderAsync checks for null before asking it
    /// for the system dark-mode preference.
    /// </summary>
    private MudThemeProvider _mudThemeProvider = null!;
    /// <summary>
    /// Computed once in OnInitialized and never changed after, it gates the version check,
    /// push-token registration and token unregistration on logout.
    /// </summary>
    private bool IsMaui = false;
    /// <summary>
    /// Two sources write this badge value: each real-time push adds one, and the next poll
    /// overwrites it with the server's count of unread items, so a locally incremented value lasts
    /// at most until the following poll.
    /// </summary>
    private int UnreadCount = 0;
    /// <summary>
    /// Created in OnInitialized and disposed in Dispose; until then it keeps calling
    /// FetchUnreadCount.
    /// </summary>
    private System.Threading.Timer? _notificationTimer;

    // Layout state toggles
    private bool _mobileMenuOpen = false;
    /// <summary>
    /// Flipped only by ToggleAiAssistant; nothing here resets it on navigation, unlike the mobile
    /// menu.
    /// </summary>
    private bool _aiOpen = false;
    /// <summary>
    /// Defaults to unpinned until OnAfterRenderAsync reads the stored preference, and
    /// ToggleSidebarPin writes it back to localStorage as "true" or "false".
    /// </summary>
    private bool _sidebarPinned = false;

    // Version check dialog and banner states
    private bool _showUpdateRequiredDialog = false;
    private bool _showUpdateAvailableBanner = false;
    /// <summary>
    /// Holds the last successful version-check response; the two flags above are only ever set to
    /// true here, never cleared.
    /// </summary>
    private AppVersionCheckResponse? _versionInfo = null;

    // Search state
    private string _searchQuery = "";
    /// <summary>
    /// Null means not yet loaded. OnSearchInput fills both lists together, and ClearSearch sets
    /// both back to null so the next query loads fresh data.
    /// </summary>
    private List<UserTaskDto>? _searchTasks = null;
    private List<WorkflowInstanceDto>? _searchInstances = null;
    /// <summary>
    /// Set while the search lists are being fetched, so keystrokes typed during the fetch return
    /// early instead of starting a second pair of requests.
    /// </summary>
    private bool _isSearching = false;

    /// <summary>
    /// The four event subscriptions made here must stay matched by the unsubscriptions in Dispose,
    /// or the services keep calling into a disposed component.
    /// </summary>
    protected override void OnInitialized()
    {
        LayoutService.OnMajorUpdate += HandleMajorUpdate;
        RealTimeNotificationService.OnNotificationReceived += HandleRealTimeNotification;
        // Run through the dispatcher with InvokeAsync because these calls start async work from
        // synchronous initialization without awaiting it.
        Navigation.LocationChanged += HandleLocationChanged;

        // Register/verify push token on startup for MAUI applications
        IsMaui = (OperatingSystem.IsMacCatalyst() || OperatingSystem.IsIOS() || OperatingSystem.IsAndroid() || OperatingSystem.IsWindows()) && DeviceService.GetType().Name != "WebDeviceService";

        // Initialize background periodic notification refresh every 30 seconds
        _notificationTimer = new System.Threading.Timer(async _ => await FetchUnreadCount(), null, 0, 30000);

        AuthStateProvider.AuthenticationStateChanged += HandleAuthenticationStateChanged;
        // Registration runs once at startup and again from HandleAuthenticationStateChanged on
        // every auth change, so a login after startup still registers the token.
        InvokeAsync(RegisterDeviceTokenIfNeededAsync);
        InvokeAsync(CheckAppVersionAsync);
    }

    /// <summary>
    /// Only a successful response with a non-null body changes any state. A required update takes
    /// precedence, so when both flags in the response are true only the blocking dialog is shown,
    /// not the banner. Network or deserialization failures are logged and the layout stays as it
    /// was.
    /// </summary>
    private async Task CheckAppVersionAsync()
    {
        // Only run version check on MAUI apps (mobile)
        if (!IsMaui) return;

        try
        {
            var client = HttpClientFactory.CreateClient("identity");
            var request = new AppVersionCheckRequest
            {
                Platform = DeviceService.Platform,
                Version = DeviceService.AppVersion,
                BuildNumber = DeviceService.BuildNumber
            };

            var response = await client.PostAsJsonAsync("api/identity/version/check", request);
            if (response.IsSuccessStatusCode)
            {
                _versionInfo = await response.Content.ReadFromJsonAsync<AppVersionCheckResponse>();
                if (_versionInfo != null)
                {
                    if (_versionInfo.IsUpdateRequired)
                    {
                        _showUpdateRequiredDialog = true;
                    }
                    else if (_versionInfo.IsUpdateAvailable)
                    {
                        _showUpdateAvailableBanner = true;
                    }
                    // Goes through InvokeAsync because this method may resume on a context that is
                    // not the renderer's.
                    await InvokeAsync(StateHasChanged);
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Mobil versiyon kontrolü başarısız: {ex.Message}");
        }
    }

    /// <summary>
    /// Closes the mobile menu on every navigation so that a link tapped inside it doesn't leave the
    /// menu covering the new page.
    /// </summary>
    private void HandleLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        _mobileMenuOpen = false;
        InvokeAsync(StateHasChanged);
    }

    private void ToggleMobileMenu()
    {
        _mobileMenuOpen = !_mobileMenuOpen;
    }

    private void ToggleAiAssistant()
    {
        _aiOpen = !_aiOpen;
    }

    /// <summary>
    /// A targetKey addresses either one user by email or a whole role with a "role:" prefix. For
    /// example, "role:Admin" matches when the user holds the role claim "Admin", since Substring(5)
    /// removes the five-character prefix. The email claim is preferred over Identity.Name when
    /// present. Unauthenticated users and notifications addressed to others are ignored, and any
    /// exception is swallowed.
    /// </summary>
    private async void HandleRealTimeNotification(string targetKey, SystemNotificationDto notification)
    {
        try
        {
            var authState = await AuthStateProvider.GetAuthenticationStateAsync();
            var user = authState.User;
            if (user.Identity?.IsAuthenticated != true) return;

            var currentUserEmail = user.Identity.Name ?? "";
            var emailClaim = user.FindFirst(c => c.Type == ClaimTypes.Email);
            if (emailClaim != null) currentUserEmail = emailClaim.Value;

            var userRoles = user.FindAll(c => c.Type == ClaimTypes.Role).Select(c => c.Value).ToArray();

            bool isForCurrentUser = targetKey == currentUserEmail || 
                                   (targetKey.StartsWith("role:") && userRoles.Contains(targetKey.Substring(5)));

            if (isForCurrentUser)
            {
                await InvokeAsync(() =>
                {
                    // The count and the snackbar are updated inside InvokeAsync because the
                    // notification event can be raised off the renderer's context.
                    UnreadCount++;
                    // Unknown or missing Type values fall back to Info, both for the severity here
                    // and for the icon below.
                    Severity severity = notification.Type switch
                    {
                        "Success" => Severity.Success,
                        "Warning" => Severity.Warning,
                        "Error" => Severity.Error,
                        _ => Severity.Info
                    };

                    Snackbar.Add($"{notification.Title}: {notification.Message}", severity, config =>
                    {
                        config.Icon = notification.Type switch
                        {
                            "Success" => Icons.Material.Filled.CheckCircle,
                            "Warning" => Icons.Material.Filled.Warning,
                            "Error" => Icons.Material.Filled.Error,
                            _ => Icons.Material.Filled.Info
                        };
                    });

                    StateHasChanged();
                });
            }
        }
        catch { }
    }

    /// <summary>
    /// Timer callback: the poll interval is set in OnInitialized, and the first call comes
    /// immediately. It uses Identity.Name only and skips the request when that name is empty. The
    /// count is the number of items whose IsRead is false; for example, 5 notifications with 2 read
    /// give 3. On any failure the previous count is left as it is.
    /// </summary>
    private async Task FetchUnreadCount()
    {
        try
        {
            var authState = await AuthStateProvider.GetAuthenticationStateAsync();
            var user = authState.User;
            string? email = user.Identity?.Name;
            if (string.IsNullOrEmpty(email)) return;

            var client = HttpClientFactory.CreateClient("workflow");
            var notifications = await client.GetFromJsonAsync<List<SystemNotificationDto>>($"api/notifications?userEmail={Uri.EscapeDataString(email)}") ?? new List<SystemNotificationDto>();
            await InvokeAsync(() =>
            {
                UnreadCount = notifications.Count(n => !n.IsRead);
                StateHasChanged();
            });
        }
        catch { }
    }

    /// <summary>
    /// JSON-escapes a value (null becomes an empty string) so it can be spliced into the
    /// single-quoted JavaScript string literals of the theme script without ending them early.
    /// </summary>
    private static string JsEncode(string? value) => JsonEncodedText.Encode(value ?? "").Value;

    private async Task UpdateDocumentThemeAsync()
    {
        try
        {
            // Properly toggle classes directly on documentElement and update leftover inline theme variables
            // to override any standard "eval" script restrictions or caching.
            bool isDark = LayoutService.IsDarkMode;
            // Each mode-dependent color is picked from the Dark or Light setting according to
            // IsDarkMode and escaped before it goes into the script.
            string bgColor = JsEncode(isDark ? LayoutService.BackgroundDark : LayoutService.BackgroundLight);
            string surfaceColor = JsEncode(isDark ? LayoutService.SurfaceDark : LayoutService.SurfaceLight);
            string appbarBg = JsEncode(isDark ? LayoutService.AppbarBackgroundDark : LayoutService.AppbarBackgroundLight);
            string textPrimary = JsEncode(isDark ? LayoutService.TextPrimaryDark : LayoutService.TextPrimaryLight);
            string textSecondary = JsEncode(isDark ? LayoutService.TextSecondaryDark : LayoutService.TextSecondaryLight);
            // Used as the blend partner for the surface variants below: white in dark mode and
            // black in light mode. For example, --nf-surface-container-high becomes 80% surface
            // plus 20% of this color.
            string onPrimaryColor = isDark ? "#ffffff" : "#000000";
            
            // Glass parameters preservation
            string glassBg = isDark ? "color-mix(in srgb, " + surfaceColor + " 70%, transparent)" : "color-mix(in srgb, " + surfaceColor + " 70%, transparent)";
            // The script below builds one immediately invoked function. It removes any 'dark'
            // class, sets exactly one of nf-theme-dark or nf-theme-light, and writes every --nf-*
            // and --glass-* custom property as an inline style on documentElement, so these values
            // override stylesheet defaults.
            string glassBorder = isDark ? "rgba(255, 255, 255, 0.08)" : "rgba(0, 0, 0, 0.05)";

            // All-in-one prioritized eval script using native CSSOM methods
            string updateScript = $@"
    (function() {{
        var h = document.documentElement;
        var s = h.style;
        
        // Toggle theme classes
        h.classList.remove('dark');
        h.classList.toggle('nf-theme-dark', {isDark.ToString().ToLower()});
        h.classList.toggle('nf-theme-light', {(!isDark).ToString().ToLower()});
        
        // ============ Core Brand Colors ============
        s.setProperty('--nf-primary', '{JsEncode(LayoutService.PrimaryColor)}');
        s.setProperty('--nf-secondary', '{JsEncode(LayoutService.SecondaryColor)}');
        s.setProperty('--nf-accent', '{JsEncode(LayoutService.PrimaryColor)}');
        
        // Primary/Secondary containers (20% opacity blend)
        s.setProperty('--nf-primary-container', 'color-mix(in srgb, {JsEncode(LayoutService.PrimaryColor)} 20%, {(isDark ? bgColor : "#ffffff")})')
        s.setProperty('--nf-secondary-container', 'color-mix(in srgb, {JsEncode(LayoutService.SecondaryColor)} 20%, {(isDark ? bgColor : "#ffffff")})')
        
        // ============ Status Colors ============
        s.setProperty('--nf-info', '{JsEncode(LayoutService.InfoColor)}');
        s.setProperty('--nf-success', '{JsEncode(LayoutService.SuccessColor)}');
        s.setProperty('--nf-warning', '{JsEncode(LayoutService.WarningColor)}');
        s.setProperty('--nf-error', '{JsEncode(LayoutService.ErrorColor)}');
        
        // ============ Background & Surface ============
        s.setProperty('--nf-background', '{bgColor}');
        s.setProperty('--nf-surface', '{surfaceColor}');
        s.setProperty('--nf-appbar-background', '{appbarBg}');
        
        // Surface variants (derived from surface via color-mix)
        s.setProperty('--nf-surface-variant', 'color-mix(in srgb, {surfaceColor} 92%, {onPrimaryColor})');
        s.setProperty('--nf-surface-bright', 'color-mix(in srgb, {surfaceColor} 85%, {onPrimaryColor})');
        s.setProperty('--nf-surface-dim', 'color-mix(in srgb, {surfaceColor} 95%, {(isDark ? "#000000" : "#888888")})');
        s.setProperty('--nf-surface-container', 'color-mix(in srgb, {surfaceColor} 95%, {onPrimaryColor})');
        s.setProperty('--nf-surface-container-low', 'color-mix(in srgb, {surfaceColor} 90%, {onPrimaryColor})');
        s.setProperty('--nf-surface-container-lowest', 'color-mix(in srgb, {surfaceColor} 85%, {onPrimaryColor})');
        s.setProperty('--nf-surface-container-high', 'color-mix(in srgb, {surfaceColor} 80%, {onPrimaryColor})');
        s.setProperty('--nf-surface-container-highest', 'color-mix(in srgb, {surfaceColor} 75%, {onPrimaryColor})');
        
        // ============ Text / On-* Colors ============
        s.setProperty('--nf-on-surface', '{textPrimary}');
        s.setProperty('--nf-on-background', '{textPrimary}');
        s.setProperty('--nf-on-surface-variant', '{textSecondary}');
        s.setProperty('--nf-on-primary', '#ffffff');
        
        // ============ Outline / Border Colors ============
        s.setProperty('--nf-outline', 'color-mix(in srgb, {textSecondary} 60%, transparent)');
        s.setProperty('--nf-outline-variant', 'color-mix(in srgb, {textSecondary} 30%, transparent)');
        
        // ============ Glass Effect ============
        s.setProperty('--glass-bg', '{glassBg}');
        s.setProperty('--glass-border', '{glassBorder}');
    }})();";

            // Use eval which natively respects 'unsafe-eval' and is not subject to 'script-src' nonce/hash CSP restrictions.
            await JSRuntime.InvokeVoidAsync("eval", updateScript);
        }
        catch (Exception ex)
        {
            // A failed eval only logs, so MudBlazor's own palette still applies even when the CSS
            // variables stay stale.
            Console.WriteLine($"Error updating document theme: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs after the first render because JS interop is unavailable before it. The order of steps
    /// matters: system dark mode is applied first, tenant branding loads next, and saved user
    /// preferences come last so they override both. Only then is the document theme written and a
    /// re-render requested.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Read sidebar pin preference from localStorage (loaded AFTER pre-render on client)
            try
            {
                var pinnedStr = await JSRuntime.InvokeAsync<string?>("localStorage.getItem", "SidebarPinned");
                if (!string.IsNullOrEmpty(pinnedStr))
                {
                    // bool.Parse accepts "true" or "false" in any case; any other stored value
                    // throws, the catch leaves the sidebar unpinned, and the broken entry stays in
                    // storage.
                    _sidebarPinned = bool.Parse(pinnedStr);
                    StateHasChanged();
                }
            }
            catch { }
        }

        if (firstRender && _mudThemeProvider != null)
        {
            var systemPrefersDark = await _mudThemeProvider.GetSystemDarkModeAsync();
            
            // Only use system preference on very first load if user hasn't toggled dark mode yet
            if (!LayoutService.IsDarkMode && systemPrefersDark)
            {
                // This only ever switches dark mode on. A system preference for light never turns
                // off a dark mode that is already set.
                LayoutService.IsDarkMode = systemPrefersDark;
            }
            
            // Load remote branding configs from API
            await LayoutService.LoadTenantBrandingAsync(HttpClientFactory, JSRuntime);

            // Load saved user preferences (overrides system dark mode)
            await LayoutService.ApplyUserPreferencesAsync(JSRuntime);
            
            await UpdateDocumentThemeAsync();
            StateHasChanged();
        }
    }

    /// <summary>
    /// Disposing the timer stops further polls, but a callback already running may still finish.
    /// </summary>
    public void Dispose()
    {
        LayoutService.OnMajorUpdate -= HandleMajorUpdate;
        Navigation.LocationChanged -= HandleLocationChanged;
        _notificationTimer?.Dispose();
        RealTimeNotificationService.OnNotificationReceived -= HandleRealTimeNotification;
        AuthStateProvider.AuthenticationStateChanged -= HandleAuthenticationStateChanged;
    }

    /// <summary>
    /// Raised by LayoutService when its theme settings change; the CSS variables are rewritten
    /// before re-rendering so the MudTheme and the document colors change together.
    /// </summary>
    private void HandleMajorUpdate()
    {
        InvokeAsync(async () =>
        {
            await UpdateDocumentThemeAsync();
            StateHasChanged();
        });
    }

    /// <summary>
    /// The preference is saved before the document is updated, so a failed theme update still
    /// leaves the new choice stored.
    /// </summary>
    private async Task ToggleDarkModeAsync()
    {
        LayoutService.ToggleDarkMode();
        await LayoutService.SaveUserPreferencesAsync(JSRuntime);
        await UpdateDocumentThemeAsync();
    }

    /// <summary>
    /// The device token is unregistered first, while the user is still signed in; a failure there
    /// is logged and logout continues.
    /// </summary>
    private async Task LogoutAsync()
    {
        // Unregister device token on logout for MAUI apps
        if (IsMaui)
        {
            try
            {
                var token = await DeviceService.GetDeviceTokenAsync();
                if (!string.IsNullOrEmpty(token))
                {
                    var client = HttpClientFactory.CreateClient("identity");
                    await client.PostAsync($"api/identity/devices/unregister?deviceToken={Uri.EscapeDataString(token)}", null);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Cihaz token silme hatası: {ex.Message}");
            }
        }

        // Proceed with logout
        var logoutMethod = AuthStateProvider.GetType().GetMethod("Logout");
        if (logoutMethod != null)
        {
            // The provider's runtime type is searched for a public method named Logout, which is
            // invoked with no arguments. Only when such a method exists does the user get sent to
            // /login; otherwise this method ends without signing out or navigating.
            logoutMethod.Invoke(AuthStateProvider, null);
            Navigation.NavigateTo("/login", false);
        }
    }

    /// <summary>
    /// The task in the argument is not used; RegisterDeviceTokenIfNeededAsync reads the current
    /// state again itself.
    /// </summary>
    private void HandleAuthenticationStateChanged(Task<AuthenticationState> authenticationStateTask)
    {
        // When login state changes (e.g. user logs into the client app), attempt to register the device token
        InvokeAsync(RegisterDeviceTokenIfNeededAsync);
    }

    /// <summary>
    /// Does nothing on non-native builds, for users who are not signed in, or when the device
    /// returns no token. Outcomes are reported only to the console, and no retry is scheduled
    /// beyond the next auth-state change.
    /// </summary>
    private async Task RegisterDeviceTokenIfNeededAsync()
    {
        if (!IsMaui) return;

        try
        {
            var authState = await AuthStateProvider.GetAuthenticationStateAsync();
            var user = authState.User;
            if (user.Identity?.IsAuthenticated == true)
            {
                var token = await DeviceService.GetDeviceTokenAsync();
                if (!string.IsNullOrEmpty(token))
                {
                    var client = HttpClientFactory.CreateClient("identity");
                    var request = new RegisterDeviceTokenRequest
                    {
                        DeviceToken = token,
                        Platform = DeviceService.Platform,
                        DeviceName = DeviceService.DeviceName,
                    };
                    var response = await client.PostAsJsonAsync("api/identity/devices/register", request);
                    if (response.IsSuccessStatusCode)
                    {
                        Console.WriteLine("Cihaz push token başarıyla kaydedildi.");
                    }
                    else
                    {
                        var error = await response.Content.ReadAsStringAsync();
                        Console.WriteLine($"Cihaz push token kaydı başarısız: {response.StatusCode} - {error}");
                    }
                }
            }
            else
            {
                Console.WriteLine("Giriş doğrulanmadığı için push token kaydı yapılmadı.");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Cihaz push token kayıt işlemi sırasında hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns a parsed color, or the fallback when the value is empty, whitespace or fails to
    /// parse; the fallback itself is assumed to parse.
    /// </summary>
    private MudColor SafeColor(string colorValue, string fallback)
    {
        if (string.IsNullOrWhiteSpace(colorValue))
            return new MudColor(fallback);
        try
        {
            return new MudColor(colorValue);
        }
        catch
        {
            return new MudColor(fallback);
        }
    }

    /// <summary>
    /// A positive amount moves each channel toward 255 and a negative one scales it toward 0. For
    /// example, #3f51b5 (63, 81, 181) with -0.25 scales by 0.75, truncating to 47, 60, 135 and
    /// giving #2F3C87. With 0.6 it moves 60% of the remaining distance, 63 + 192 × 0.6 = 178.2
    /// becoming 178, giving #B2B9E1. The results are clamped to 0–255 and formatted as uppercase
    /// hex.
    /// </summary>
    private string DeriveShade(string hexColor, double amount, string fallback)
    {
        try
        {
            var c = SafeColor(hexColor, fallback);
            int r = c.R, g = c.G, b = c.B;
            if (amount > 0)
            {
                r = (int)(r + (255 - r) * amount);
                g = (int)(g + (255 - g) * amount);
                b = (int)(b + (255 - b) * amount);
            }
            else
            {
                double factor = 1.0 + amount;
                r = (int)(r * factor);
                g = (int)(g * factor);
                b = (int)(b * factor);
            }
            r = Math.Clamp(r, 0, 255);
            g = Math.Clamp(g, 0, 255);
            b = Math.Clamp(b, 0, 255);
            return $"#{r:X2}{g:X2}{b:X2}";
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Builds a new theme on every read from the current LayoutService values, so any tenant or
    /// user color change shows up on the next render. Each empty or unparseable setting falls back
    /// to the hard-coded color beside it. Only the light palette sets the derived PrimaryDarken and
    /// PrimaryLighten shades.
    /// </summary>
    private MudTheme _currentTheme => new()
    {
        PaletteLight = new PaletteLight
        {
            Primary = SafeColor(LayoutService.PrimaryColor, "#3f51b5").Value,
            PrimaryDarken = DeriveShade(LayoutService.PrimaryColor, -0.25, "#303f9f"),
            PrimaryLighten = DeriveShade(LayoutService.PrimaryColor, 0.6, "#c5cae9"),
            Secondary = SafeColor(LayoutService.SecondaryColor, "#f50057").Value,
            
            AppbarBackground = SafeColor(LayoutService.AppbarBackgroundLight, "#ffffff").Value,
            Background = SafeColor(LayoutService.BackgroundLight, "#f5f6fa").Value,
            Surface = SafeColor(LayoutService.SurfaceLight, "#ffffff").Value,
            DrawerBackground = SafeColor(LayoutService.SurfaceLight, "#ffffff").Value,
            
            TextPrimary = SafeColor(LayoutService.TextPrimaryLight, "#111827").Value,
            TextSecondary = SafeColor(LayoutService.TextSecondaryLight, "#4b5563").Value,
            
            Info = SafeColor(LayoutService.InfoColor, "#2196f3").Value,
            Success = SafeColor(LayoutService.SuccessColor, "#4caf50").Value,
            Warning = SafeColor(LayoutService.WarningColor, "#ff9800").Value,
            Error = SafeColor(LayoutService.ErrorColor, "#f44336").Value,
            
            DrawerText = SafeColor(LayoutService.TextPrimaryLight, "#333333").Value,
            
            LinesDefault = "rgba(0, 0, 0, 0.08)",
            LinesInputs = "rgba(0, 0, 0, 0.1)",
            TableLines = "rgba(0, 0, 0, 0.06)",
            Divider = "rgba(0, 0, 0, 0.08)"
        },
        PaletteDark = new PaletteDark
        {
            Primary = SafeColor(LayoutService.PrimaryColor, "#3f51b5").Value,
            Secondary = SafeColor(LayoutService.SecondaryColor, "#f50057").Value,
            
            AppbarBackground = SafeColor(LayoutService.AppbarBackgroundDark, "#111827").Value,
            Background = SafeColor(LayoutService.BackgroundDark, "#030712").Value,
            Surface = SafeColor(LayoutService.SurfaceDark, "#1f2937").Value,
            DrawerBackground = SafeColor(LayoutService.SurfaceDark, "#1f2937").Value,
            
            TextPrimary = SafeColor(LayoutService.TextPrimaryDark, "#f9fafb").Value,
            TextSecondary = SafeColor(LayoutService.TextSecondaryDark, "#9ca3af").Value,
            
            Info = SafeColor(LayoutService.InfoColor, "#2196f3").Value,
            Success = SafeColor(LayoutService.SuccessColor, "#4caf50").Value,
            Warning = SafeColor(LayoutService.WarningColor, "#ff9800").Value,
            Error = SafeColor(LayoutService.ErrorColor, "#f44336").Value,
            
            DrawerText = SafeColor(LayoutService.TextPrimaryDark, "#f3f4f6").Value,
            
            LinesDefault = "rgba(255, 255, 255, 0.08)",
            LinesInputs = "rgba(255, 255, 255, 0.1)",
            TableLines = "rgba(255, 255, 255, 0.06)",
            Divider = "rgba(255, 255, 255, 0.08)"
        },
        LayoutProperties = new LayoutProperties
        {
            DefaultBorderRadius = LayoutService.BorderRadius,
            DrawerWidthLeft = "260px",
        },
        Typography = new()
        {
            Default = new DefaultTypography { FontFamily = new[] { "Inter", "Segoe UI", "Roboto", "Helvetica", "Arial", "sans-serif" } },
            H1 = new H1Typography { FontFamily = new[] { "Outfit", "sans-serif" } },
            H2 = new H2Typography { FontFamily = new[] { "Outfit", "sans-serif" } },
            H3 = new H3Typography { FontFamily = new[] { "Outfit", "sans-serif" } },
            H4 = new H4Typography { FontFamily = new[] { "Outfit", "sans-serif" } },
            H5 = new H5Typography { FontFamily = new[] { "Outfit", "sans-serif" } },
            H6 = new H6Typography { FontFamily = new[] { "Outfit", "sans-serif" } }
        }
    };

    // Search handling
    private async Task OnSearchInput(ChangeEventArgs e)
    {
        // An empty or whitespace query clears the results and the cached lists, so the next
        // non-empty query triggers a fresh load.
        _searchQuery = e.Value?.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(_searchQuery))
        {
            ClearSearch();
            return;
        }

        // On the first non-empty query both lists are fetched for the signed-in user, with the
        // email claim taking priority over Identity.Name. They are cached only when both come back
        // non-null; otherwise both stay null and the next keystroke tries again. Keystrokes after
        // that just re-render, and FilteredTasks and FilteredInstances filter the cache against
        // the latest _searchQuery.
        if (_isSearching) return;

        // Fetch data if not yet loaded
        if (_searchTasks == null || _searchInstances == null)
        {
            _isSearching = true;
            StateHasChanged();

            try
            {
                var authState = await AuthStateProvider.GetAuthenticationStateAsync();
                var user = authState.User;
                if (user != null && user.Identity?.IsAuthenticated == true)
                {
                    var email = user.Identity.Name ?? "";
                    var emailClaim = user.FindFirst(c => c.Type == ClaimTypes.Email);
                    if (emailClaim != null) email = emailClaim.Value;

                    var workflowClient = HttpClientFactory.CreateClient("workflow");
                    var tasks = await workflowClient.GetFromJsonAsync<List<UserTaskDto>>($"/api/user-tasks?userEmail={Uri.EscapeDataString(email)}");
                    var instances = await workflowClient.GetFromJsonAsync<List<WorkflowInstanceDto>>($"/api/workflow-instances?userEmail={Uri.EscapeDataString(email)}");

                    if (tasks != null && instances != null)
                    {
                        _searchTasks = tasks;
                        _searchInstances = instances;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Search load error: {ex.Message}");
                _searchTasks = null;
                _searchInstances = null;
            }
            finally
            {
                _isSearching = false;
                StateHasChanged();
            }
        }
        else
        {
            StateHasChanged();
        }
    }

    /// <summary>
    /// Case-insensitive match on the description or the optional definition name, capped at the
    /// first 4 matches in list order; an empty sequence is returned while nothing is cached.
    /// </summary>
    private IEnumerable<UserTaskDto> FilteredTasks => _searchTasks?
        .Where(t => t.Description.Contains(_searchQuery, StringComparison.OrdinalIgnoreCase) || 
                    (t.DefinitionName?.Contains(_searchQuery, StringComparison.OrdinalIgnoreCase) ?? false))
        .Take(4) ?? Enumerable.Empty<UserTaskDto>();

    /// <summary>
    /// Same rules as FilteredTasks, matching the definition name or the current step, again capped
    /// at 4.
    /// </summary>
    private IEnumerable<WorkflowInstanceDto> FilteredInstances => _searchInstances?
        .Where(i => i.DefinitionName.Contains(_searchQuery, StringComparison.OrdinalIgnoreCase) || 
                    i.CurrentStep.Contains(_searchQuery, StringComparison.OrdinalIgnoreCase))
        .Take(4) ?? Enumerable.Empty<WorkflowInstanceDto>();

    /// <summary>
    /// Reloads results when the box regains focus with text still in it but no cached data, for
    /// instance after an earlier load failed. The load is started without being awaited.
    /// </summary>
    private void OnSearchFocus()
    {
        if (!string.IsNullOrWhiteSpace(_searchQuery) && (_searchTasks == null || _searchInstances == null))
        {
            OnSearchInput(new ChangeEventArgs { Value = _searchQuery });
        }
    }

    /// <summary>
    /// The search is cleared before navigating so the dropdown and cached lists don't carry over to
    /// the next page.
    /// </summary>
    private void NavigateToSearchResult(string url)
    {
        ClearSearch();
        Navigation.NavigateTo(url);
    }

    private void ClearSearch()
    {
        _searchQuery = "";
        _searchTasks = null;
        _searchInstances = null;
        StateHasChanged();
    }

    /// <summary>
    /// forceLoad makes the browser reload the app from the server rather than just changing the
    /// route, so all in-memory component and service state is rebuilt.
    /// </summary>
    private void NavigateToDashboardWithRefresh()
    {
        Navigation.NavigateTo("/", forceLoad: true);
    }

    /// <summary>
    /// The in-memory flag is flipped first, so a storage failure still changes the current view and
    /// only loses the saved preference.
    /// </summary>
    private async Task ToggleSidebarPin()
    {
        _sidebarPinned = !_sidebarPinned;
        try
        {
            await JSRuntime.InvokeVoidAsync("localStorage.setItem", "SidebarPinned", _sidebarPinned.ToString().ToLower());
        }
        catch { }
    }

    /// <summary>
    /// A tenant-provided logo URL wins in both modes; otherwise a bundled logo file matching the
    /// current dark or light mode is used.
    /// </summary>
    private string GetLogoSrc()
    {
        if (!string.IsNullOrEmpty(LayoutService.LogoUrl))
        {
            return LayoutService.LogoUrl;
        }
        return LayoutService.IsDarkMode ? "logo-dark.png" : "logo-light.png";
    }
}
