using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using FendaVio.Shared.Resources;

namespace FendaVio.UI.Components;

/// <summary>
/// Kimliği doğrulanmamış kullanıcıları dönüş adresiyle birlikte giriş sayfasına yönlendirir.
/// Tam sayfa yenilemeyi engellediği için SignalR bağlantısını korur ve anında geçiş sağlar.
/// </summary>
[Authorize]
public class RedirectToLogin : ComponentBase
{
    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private IStringLocalizer<SharedResource> Loc { get; set; } = null!;

    /// <summary>
    /// Escaping the whole current URI keeps its own query and fragment characters from splitting
    /// the login query string; the relative path resolves against the base URI.
    /// </summary>
    protected override void OnInitialized()
    {
        // Navigate to login with returnUrl
        Navigation.NavigateTo($"login?returnUrl={Uri.EscapeDataString(Navigation.Uri)}", forceLoad: false, replace: false);
    }
}
