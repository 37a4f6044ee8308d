// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// /api/applications: the tenant's application definitions (the NavMenu's "Applications" section).
using System.Security.Claims;
using FendaVio.Shared.Models;

namespace FendaVio.Api;

public static class ApplicationEndpoints
{
    public static void MapApplicationEndpoints(this IEndpointRouteBuilder app)
    {
        var applications = app.MapGroup("api/applications");

        // Active applications the caller may view, by OrderIndex. An application with no permission rows, or marked
        // IsPublic, is open to everyone in the tenant; otherwise a CanView row must name one of the caller's roles
        // (RoleId holds the role name, as ApplicationPermissionsDialog saves it) or the caller (id or email).
        applications.MapGet("menu", (ClaimsPrincipal user, Store store) =>
        {
            var tenantId = user.TenantId();
            var roles = user.RoleNames();
            var ids = new[] { user.UserId().ToString(), user.Email() };
            lock (store.Sync)
                return store.Applications
                    .Where(a => a.TenantId == tenantId && a.IsActive)
                    .Where(a =>
                    {
                        var rows = store.ApplicationPermissions.Where(p => p.TenantId == tenantId && p.ApplicationId == a.Id).ToList();
                        return a.IsPublic || rows.Count == 0 || rows.Any(p => p.CanView &&
                            ((p.RoleId is not null && roles.Contains(p.RoleId, StringComparer.OrdinalIgnoreCase)) ||
                             (p.UserId is not null && ids.Contains(p.UserId, StringComparer.OrdinalIgnoreCase))));
                    })
                    .OrderBy(a => a.OrderIndex).ThenBy(a => a.Name)
                    .ToList();
        });
    }
}
