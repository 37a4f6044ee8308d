/*
 * Holds the app's current theme (dark mode, palette, border radius, logo) as change-notifying
 * properties and layers three sources onto it: built-in defaults, tenant branding fetched over
 * HTTP, and a user preference kept in browser localStorage. After each successful fetch the
 * branding is cached in localStorage, and that cache is read back when a later request fails.
 * Branding colors are applied only while no user preference is stored, so a saved preference's
 * colors win whichever of the two loads runs first. Every visible change raises OnMajorUpdate so
 * subscribers can re-render, and all localStorage access goes through the IJSRuntime passed into
 * each call.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.JSInterop;
using FendaVio.Shared.Dtos;

namespace FendaVio.UI.Services
{
    /// <summary>
    /// Instances carry mutable theme state that any subscriber reads through the properties; the
    /// only persistence is the two localStorage entries named below.
    /// </summary>
    public class LayoutService
    {
        /// <summary>
        /// Holds the user's theme JSON written by SaveUserPreferencesAsync; HasUserCustomThemeAsync
        /// treats any non-empty value here as a custom theme.
        /// </summary>
        private const string GlobalThemeCacheKey = "fendavio_theme_preference";
        /// <summary>
        /// Holds the last branding received from the API; it is read back only when a later request
        /// throws.
        /// </summary>
        private const string TenantBrandingCacheKey = "fendavio_tenant_branding";

        private bool _isDarkMode;
        /// <summary>
        /// Startup palette, in effect until branding or a stored preference replaces it;
        /// ResetToTenantDefaultsAsync repeats these same literals for the case where no branding
        /// was ever loaded.
        /// </summary>
        private string _primaryColor = "#3f51b5";
        private string _secondaryColor = "#f50057";
        private string _appbarBackgroundLight = "#ffffff";
        private string _appbarBackgroundDark = "#111827";
        private string _backgroundLight = "#f5f6fa";
        private string _backgroundDark = "#030712";
        private string _surfaceLight = "#ffffff";
        private string _surfaceDark = "#1f2937";
        /// <summary>
        /// Starts unset and is written by the branding paths or the LogoUrl setter; the branding
        /// paths assign the field directly, bypassing the setter's event, and raise OnMajorUpdate
        /// themselves afterwards.
        /// </summary>
        private string _logoUrl;
        private string _borderRadius = "12px";
        private string _textPrimaryLight = "#111827";
        private string _textPrimaryDark = "#f9fafb";
        private string _textSecondaryLight = "#4b5563";
        private string _textSecondaryDark = "#9ca3af";
        private string _infoColor = "#2196f3";
        private string _successColor = "#4caf50";
        private string _warningColor = "#ff9800";
        private string _errorColor = "#f44336";
        /// <summary>
        /// Last branding from the API or the cache; null until one of them succeeds, which decides
        /// where ResetToTenantDefaultsAsync falls back to.
        /// </summary>
        private TenantBrandingDto? _tenantBranding;

        public bool IsDarkMode
        {
            get => _isDarkMode;
            // Every property setter in this class follows the same rule: assigning an equal value
            // (ordinal string equality for the strings) does nothing, and only a real change
            // stores it and raises OnMajorUpdate once.
            set
            {
                if (_isDarkMode != value)
                {
                    _isDarkMode = value;
                    OnMajorUpdate?.Invoke();
                }
            }
        }

        public string PrimaryColor
        {
            get => _primaryColor;
            set
            {
                if (_primaryColor != value)
                {
                    _primaryColor = value;
                    OnMajorUpdate?.Invoke();
                }
            }
        }

        public string SecondaryColor
        {
            get => _secondaryColor;
            set
            {
                if (_secondaryColor != value)
                {
                    _secondaryColor = value;
                    OnMajorUpdate?.Invoke();
                }
            }
        }

        public string AppbarBackgroundLight
        {
            get => _appbarBackgroundLight;
            set
            {
                if (_appbarBackgroundLight != value)
                {
                    _appbarBackgroundLight = value;
                    OnMajorUpdate?.Invoke();
                }
            }
        }

        public string AppbarBackgroundDark
        {
            get => _appbarBackgroundDark;
            set
            {
                if (_appbarBackgroundDark != value)
                {
                    _appbarBackgroundDark = value;
                    OnMajorUpdate?.Invoke();
                }
            }
        }

        public string BackgroundLight
        {
            get => _backgroundLight;
            set
            {
                if (_backgroundLight != value)
                {
                    _backgroundLight = value;
                    OnMajorUpdate?.Invoke();
                }
            }
        }

        public string BackgroundDark
        {
            get => _backgroundDark;
            set
            {
                if (_backgroundDark != value)
                {
                    _backgroundDark = value;
                    OnMajorUpdate?.Invoke();
                }
            }
        }

        public string SurfaceLight
        {
            get => _surfaceLight;
            set
            {
                if (_surfaceLight != value)
                {
                    _surfaceLight = value;
                    OnMajorUpdate?.Invoke();
                }
            }
        }

        public string SurfaceDark
        {
            get => _surfaceDark;
            set
            {
                if (_surfaceDark != value)
                {
                    _surfaceDark = value;
                    OnMajorUpdate?.Invoke();
                }
            }
        }

        public string BorderRadius
        {
            get => _borderRadius;
            set
            {
                if (_borderRadius != value)
                {
                    _borderRadius = value;
                    OnMajorUpdate?.Invoke();
                }
            }
        }

        public string TextPrimaryLight
        {
            get => _textPrimaryLight;
            set
            {
                if (_textPrimaryLight != value)
                {
                    _textPrimaryLight = value;
                    OnMajorUpdate?.Invoke();
                }
            }
        }

        public string TextPrimaryDark
        {
            get => _textPrimaryDark;
            set
            {
                if (_textPrimaryDark != value)
                {
                    _textPrimaryDark = value;
                    OnMajorUpdate?.Invoke();
                }
            }
        }

        public string TextSecondaryLight
        {
            get => _textSecondaryLight;
            set
            {
                if (_textSecondaryLight != value)
                {
                    _textSecondaryLight = value;
                    OnMajorUpdate?.Invoke();
                }
            }
        }

        public string TextSecondaryDark
        {
            get => _textSecondaryDark;
            set
            {
                if (_textSecondaryDark != value)
                {
                    _textSecondaryDark = value;
                    OnMajorUpdate?.Invoke();
                }
            }
        }

        public string InfoColor
        {
            get => _infoColor;
            set
            {
                if (_infoColor != value)
                {
                    _infoColor = value;
                    OnMajorUpdate?.Invoke();
                }
            }
        }

        public string SuccessColor
        {
            get => _successColor;
            set
            {
                if (_successColor != value)
                {
                    _successColor = value;
                    OnMajorUpdate?.Invoke();
                }
            }
        }

        public string WarningColor
        {
            get => _warningColor;
            set
            {
                if (_warningColor != value)
                {
                    _warningColor = value;
                    OnMajorUpdate?.Invoke();
                }
            }
        }

        public string ErrorColor
        {
            get => _errorColor;
            set
            {
                if (_errorColor != value)
                {
                    _errorColor = value;
                    OnMajorUpdate?.Invoke();
                }
            }
        }

        public string LogoUrl
        {
            get => _logoUrl;
            set
            {
                if (_logoUrl != value)
                {
                    _logoUrl = value;
                    OnMajorUpdate?.Invoke();
                }
            }
        }

        /// <summary>
        /// Tenant branding bilgisini döner.
        /// </summary>
        public TenantBrandingDto? TenantBranding => _tenantBranding;

        /// <summary>
        /// Raised by each property change and again at the end of bulk loads, so one bulk update
        /// can fire it many times: a branding whose 17 values all differ from the current ones
        /// fires it 17 times inside ApplyBrandingColors, then once more from
        /// LoadTenantBrandingAsync. Handlers run synchronously inside the setter.
        /// </summary>
        public event Action? OnMajorUpdate;

        public void ToggleDarkMode()
        {
            // Goes through the property so subscribers are notified; the new value reaches
            // localStorage only when SaveUserPreferencesAsync is called.
            IsDarkMode = !IsDarkMode;
        }

        /// <summary>
        /// API'den tenant branding bilgisini yükler ve UI'a uygular.
        /// </summary>
        public async Task LoadTenantBrandingAsync(IHttpClientFactory httpClientFactory, IJSRuntime jsRuntime)
        {
            // A non-success status from GetFromJsonAsync, a network failure or bad JSON all land
            // in the catch and fall back to the cache; a successful response whose body is JSON
            // null skips everything and does not consult the cache.
            try
            {
                // The relative path below resolves against this named client's base address, so
                // the "identity" client has to be registered with one.
                var client = httpClientFactory.CreateClient("identity");
                var branding = await client.GetFromJsonAsync<TenantBrandingDto>("api/identity/branding");

                if (branding is not null)
                {
                    _tenantBranding = branding;
                    // The logo is taken from branding even when a user theme exists, because the
                    // stored preference carries no logo.
                    _logoUrl = branding.LogoUrl;

                    // localStorage'a tenant branding cache'le (offline fallback için)
                    try
                    {
                        // The cache is written before deciding whether to apply colors, so it
                        // stays current even when a user theme suppresses them; its own failure is
                        // swallowed so it cannot send control to the outer catch.
                        var json = JsonSerializer.Serialize(branding);
                        await jsRuntime.InvokeVoidAsync("localStorage.setItem", TenantBrandingCacheKey, json);
                    }
                    catch { /* cache write failure */ }

                    // Kullanıcının kendi teması yoksa branding renklerini uygula
                    if (!await HasUserCustomThemeAsync(jsRuntime))
                    {
                        ApplyBrandingColors(branding);
                    }

                    // Covers the logo and branding fields assigned without setters above; it fires
                    // even if no color changed.
                    OnMajorUpdate?.Invoke();
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged before the cached copy is tried.
                Console.WriteLine($"Tenant branding yükleme hatası: {ex.Message}");

                // API erişim hatası: localStorage'daki cache'i dene
                await LoadCachedTenantBrandingAsync(jsRuntime);
            }
        }

        /// <summary>
        /// TenantBrandingDto'dan tüm renk ve stil değerlerini UI'a uygular.
        /// </summary>
        public void ApplyBrandingColors(TenantBrandingDto branding)
        {
            // Each value goes through its setter, so unchanged entries stay silent; values are
            // copied as given with no null check, unlike ApplyUserPreferencesAsync, and dark mode
            // and logo are left untouched.
            PrimaryColor = branding.PrimaryColor;
            SecondaryColor = branding.SecondaryColor;
            BackgroundLight = branding.BackgroundLight;
            BackgroundDark = branding.BackgroundDark;
            SurfaceLight = branding.SurfaceLight;
            SurfaceDark = branding.SurfaceDark;
            AppbarBackgroundLight = branding.AppbarBackgroundLight;
            AppbarBackgroundDark = branding.AppbarBackgroundDark;
            TextPrimaryLight = branding.TextPrimaryLight;
            TextPrimaryDark = branding.TextPrimaryDark;
            TextSecondaryLight = branding.TextSecondaryLight;
            TextSecondaryDark = branding.TextSecondaryDark;
            InfoColor = branding.InfoColor;
            SuccessColor = branding.SuccessColor;
            WarningColor = branding.WarningColor;
            ErrorColor = branding.ErrorColor;
            BorderRadius = branding.BorderRadius;
        }

        /// <summary>
        /// localStorage'da kullanıcının kendi özelleştirdiği bir tema var mı?
        /// Varsa, API branding değerleri override edilmez.
        /// </summary>
        public async Task<bool> HasUserCustomThemeAsync(IJSRuntime jsRuntime)
        {
            try
            {
                // Only presence is tested, so an unparseable stored value still counts as a custom
                // theme; an interop failure returns false, which lets branding colors apply.
                var cached = await jsRuntime.InvokeAsync<string?>("localStorage.getItem", GlobalThemeCacheKey);
                return !string.IsNullOrEmpty(cached);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Kullanıcının kendi tema tercihini siler ve tenant varsayılanlarına döner.
        /// </summary>
        public async Task ResetToTenantDefaultsAsync(IJSRuntime jsRuntime)
        {
            try
            {
                // A failed removal is ignored and the in-memory reset below still runs.
                await jsRuntime.InvokeVoidAsync("localStorage.removeItem", GlobalThemeCacheKey);
            }
            catch { }

            // Dark mode and the logo are left as they are in both branches.
            if (_tenantBranding is not null)
            {
                ApplyBrandingColors(_tenantBranding);
            }
            else
            {
                // Branding yoksa varsayılan değerlere dön
                PrimaryColor = "#3f51b5";
                SecondaryColor = "#f50057";
                BackgroundLight = "#f5f6fa";
                BackgroundDark = "#030712";
                SurfaceLight = "#ffffff";
                SurfaceDark = "#1f2937";
                AppbarBackgroundLight = "#ffffff";
                AppbarBackgroundDark = "#111827";
                TextPrimaryLight = "#111827";
                TextPrimaryDark = "#f9fafb";
                TextSecondaryLight = "#4b5563";
                TextSecondaryDark = "#9ca3af";
                InfoColor = "#2196f3";
                SuccessColor = "#4caf50";
                WarningColor = "#ff9800";
                ErrorColor = "#f44336";
                BorderRadius = "12px";
            }

            // Fires once more even when every setter above found its value unchanged.
            OnMajorUpdate?.Invoke();
        }

        // LocalStorage'dan kaydedilmiş temayı yükle (Kullanıcı tercihi — global cache)
        public async Task ApplyUserPreferencesAsync(IJSRuntime jsRuntime)
        {
            try
            {
                // Called after LoadTenantBrandingAsync, the stored values override the branding
                // colors; IsDarkMode is always taken from the stored value, while a null color
                // keeps whatever is current.
                var cached = await jsRuntime.InvokeAsync<string?>("localStorage.getItem", GlobalThemeCacheKey);
                if (!string.IsNullOrEmpty(cached))
                {
                    // A deserialization error goes to the outer catch with nothing changed, but an
                    // exception thrown by a subscriber part way through leaves the earlier
                    // assignments in place.
                    var theme = JsonSerializer.Deserialize<ThemePreference>(cached);
                    if (theme != null)
                    {
                        IsDarkMode = theme.IsDarkMode;
                        
                        if (theme.PrimaryColor != null) PrimaryColor = theme.PrimaryColor;
                        if (theme.SecondaryColor != null) SecondaryColor = theme.SecondaryColor;
                        if (theme.AppbarBackgroundLight != null) AppbarBackgroundLight = theme.AppbarBackgroundLight;
                        if (theme.AppbarBackgroundDark != null) AppbarBackgroundDark = theme.AppbarBackgroundDark;
                        if (theme.BackgroundLight != null) BackgroundLight = theme.BackgroundLight;
                        if (theme.BackgroundDark != null) BackgroundDark = theme.BackgroundDark;
                        if (theme.SurfaceLight != null) SurfaceLight = theme.SurfaceLight;
                        if (theme.SurfaceDark != null) SurfaceDark = theme.SurfaceDark;
                        if (theme.BorderRadius != null) BorderRadius = theme.BorderRadius;
                        
                        if (theme.TextPrimaryLight != null) TextPrimaryLight = theme.TextPrimaryLight;
                        if (theme.TextPrimaryDark != null) TextPrimaryDark = theme.TextPrimaryDark;
                        if (theme.TextSecondaryLight != null) TextSecondaryLight = theme.TextSecondaryLight;
                        if (theme.TextSecondaryDark != null) TextSecondaryDark = theme.TextSecondaryDark;
                        if (theme.InfoColor != null) InfoColor = theme.InfoColor;
                        if (theme.SuccessColor != null) SuccessColor = theme.SuccessColor;
                        if (theme.WarningColor != null) WarningColor = theme.WarningColor;
                        if (theme.ErrorColor != null) ErrorColor = theme.ErrorColor;

                    }
                    // Fires whenever a non-empty value was read, including when it deserializes to
                    // null and nothing was assigned.
                    OnMajorUpdate?.Invoke();
                }
            }
            catch { }
        }

        public async Task SaveUserPreferencesAsync(IJSRuntime jsRuntime)
        {
            try
            {
                // Snapshots every current value, defaults and branding included, so once saved,
                // HasUserCustomThemeAsync returns true and later branding loads stop applying
                // colors until ResetToTenantDefaultsAsync removes the key; the logo is not saved.
                var theme = new ThemePreference
                {
                    IsDarkMode = _isDarkMode,
                    PrimaryColor = _primaryColor,
                    SecondaryColor = _secondaryColor,
                    AppbarBackgroundLight = _appbarBackgroundLight,
                    AppbarBackgroundDark = _appbarBackgroundDark,
                    BackgroundLight = _backgroundLight,
                    BackgroundDark = _backgroundDark,
                    SurfaceLight = _surfaceLight,
                    SurfaceDark = _surfaceDark,
                    BorderRadius = _borderRadius,
                    TextPrimaryLight = _textPrimaryLight,
                    TextPrimaryDark = _textPrimaryDark,
                    TextSecondaryLight = _textSecondaryLight,
                    TextSecondaryDark = _textSecondaryDark,
                    InfoColor = _infoColor,
                    SuccessColor = _successColor,
                    WarningColor = _warningColor,
                    ErrorColor = _errorColor
                };
                var json = JsonSerializer.Serialize(theme);
                await jsRuntime.InvokeVoidAsync("localStorage.setItem", GlobalThemeCacheKey, json);
            }
            catch(Exception ex) 
            {
                Console.WriteLine("Tema tercihi kaydedilirken hata: " + ex.Message);
            }
        }

        /// <summary>
        /// Separate from the theme state: this class only relays it through
        /// NotifyApplicationsChanged and never raises it elsewhere.
        /// </summary>
        public event Action? OnApplicationsChanged;
        public void NotifyApplicationsChanged() => OnApplicationsChanged?.Invoke();

        /// <summary>
        /// Runs only from the catch in LoadTenantBrandingAsync and follows the live path without
        /// writing the cache again; a missing, empty or corrupt entry silently leaves the current
        /// values in place.
        /// </summary>
        private async Task LoadCachedTenantBrandingAsync(IJSRuntime jsRuntime)
        {
            try
            {
                var cached = await jsRuntime.InvokeAsync<string?>("localStorage.getItem", TenantBrandingCacheKey);
                if (!string.IsNullOrEmpty(cached))
                {
                    var branding = JsonSerializer.Deserialize<TenantBrandingDto>(cached);
                    if (branding is not null)
                    {
                        _tenantBranding = branding;
                        _logoUrl = branding.LogoUrl;
                        // Same precedence rule as the live path: a stored user theme keeps the
                        // cached branding's colors from being applied, though the logo still is.
                        if (!await HasUserCustomThemeAsync(jsRuntime)) ApplyBrandingColors(branding);
                        OnMajorUpdate?.Invoke();
                    }
                }
            }
            catch { }
        }
    }
}
