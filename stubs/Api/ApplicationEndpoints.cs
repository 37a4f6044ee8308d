// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// /api/applications: the tenant's application definitions (the NavMenu's "Applications" section), managed by admins
// with their view permissions per role (RoleId holds the role name) or user.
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

        var admin = applications.MapGroup("").RequireAuthorization(Policies.Admin);
        admin.MapGet("", (ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
                return store.Applications.Where(a => a.TenantId == user.TenantId()).OrderBy(a => a.OrderIndex).ThenBy(a => a.Name).ToList();
        });

        // A new application's id is the one the page made, or a new one when it sent none.
        admin.MapPost("", (ApplicationDefinition body, HttpContext http, Store store) =>
        {
            if (Invalid(body) is { } error) return error;
            body.TenantId = http.User.TenantId();
            if (body.Id == Guid.Empty) body.Id = Guid.NewGuid();
            lock (store.Sync)
            {
                if (store.Applications.Any(a => a.Id == body.Id)) return Results.Text("An application with this id exists.", statusCode: 409);
                store.Applications.Add(body);
            }
            store.WriteAudit(http, "ApplicationDefinition", body.Id.ToString(), "Create", $"Application created: {body.Name}", null, body);
            return Results.Ok(body);
        });

        admin.MapPut("{id:guid}", (Guid id, ApplicationDefinition body, HttpContext http, Store store) =>
        {
            if (Invalid(body) is { } error) return error;
            ApplicationDefinition? old;
            lock (store.Sync)
            {
                var index = store.Applications.FindIndex(a => a.Id == id && a.TenantId == http.User.TenantId());
                if (index < 0) return Results.Text("Application not found.", statusCode: 404);
                old = store.Applications[index];
                (body.Id, body.TenantId) = (id, old.TenantId);
                store.Applications[index] = body;
            }
            store.WriteAudit(http, "ApplicationDefinition", id.ToString(), "Update", $"Application updated: {body.Name}", old, body);
            return Results.Ok(body);
        });

        admin.MapDelete("{id:guid}", (Guid id, HttpContext http, Store store) =>
        {
            ApplicationDefinition? old;
            lock (store.Sync)
            {
                old = store.Applications.FirstOrDefault(a => a.Id == id && a.TenantId == http.User.TenantId());
                if (old is null) return Results.Text("Application not found.", statusCode: 404);
                store.Applications.Remove(old);
                store.ApplicationPermissions.RemoveAll(p => p.ApplicationId == id);
            }
            store.WriteAudit(http, "ApplicationDefinition", id.ToString(), "Delete", $"Application deleted: {old.Name}", old, null);
            return Results.NoContent();
        });

        admin.MapGet("{id:guid}/permissions", (Guid id, ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
                return store.ApplicationPermissions.Where(p => p.ApplicationId == id && p.TenantId == user.TenantId()).ToList();
        });

        // The dialog sends the whole list: whatever is absent is removed.
        admin.MapPost("{id:guid}/permissions", (Guid id, List<ApplicationPermission> body, HttpContext http, Store store) =>
        {
            var tenantId = http.User.TenantId();
            lock (store.Sync)
            {
                if (!store.Applications.Any(a => a.Id == id && a.TenantId == tenantId)) return Results.Text("Application not found.", statusCode: 404);
                store.ApplicationPermissions.RemoveAll(p => p.ApplicationId == id && p.TenantId == tenantId);
                foreach (var p in body)
                {
                    (p.TenantId, p.ApplicationId) = (tenantId, id);
                    if (p.Id == Guid.Empty) p.Id = Guid.NewGuid();
                    store.ApplicationPermissions.Add(p);
                }
            }
            store.WriteAudit(http, "ApplicationDefinition", id.ToString(), "Update", "Application permissions updated", null,
                body.Select(p => new { p.RoleId, p.UserId, p.CanView }));
            return Results.Ok(body);
        });
    }

    private static IResult? Invalid(ApplicationDefinition app) =>
        string.IsNullOrWhiteSpace(app.Name) ? Results.Text("Name is required.", statusCode: 400)
        : string.IsNullOrWhiteSpace(app.Url) ? Results.Text("URL is required.", statusCode: 400) : null;
}
