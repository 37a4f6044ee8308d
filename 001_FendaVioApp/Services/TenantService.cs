/*
 * Answers the current user's tenant id from the TenantId claim unless SetTenantId has overridden
 * it. Every authentication change replaces the held state task and drops the override.
 */
using FendaVio.Shared.Services;
using Microsoft.AspNetCore.Components.Authorization;

namespace FendaVio.App.Services;

/// <summary>The signed-in user's tenant (claim "TenantId"), unless SetTenantId chose another one.</summary>
public class TenantService : ITenantService
{
    private Task<AuthenticationState> _state;
    private Guid? _tenantId;

    public TenantService(AuthenticationStateProvider authenticationStateProvider)
    {
        _state = authenticationStateProvider.GetAuthenticationStateAsync();
        authenticationStateProvider.AuthenticationStateChanged += state => { _state = state; _tenantId = null; };
    }

    /// <summary>
    /// Returns null while the state task is still running or has faulted, or when the claim is
    /// missing or is not a Guid.
    /// </summary>
    public Guid? GetTenantId() =>
        _tenantId ?? (_state.IsCompletedSuccessfully && Guid.TryParse(_state.Result.User.FindFirst("TenantId")?.Value, out var id) ? id : null);

    public void SetTenantId(Guid tenantId) => _tenantId = tenantId;
}
