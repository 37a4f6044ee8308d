// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// api/identity/tenants (Tenants page, SaaS dashboard) and the tenant branding writes and logo (ThemeSettings).
using System.Security.Claims;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;

namespace FendaVio.Api;

/// <summary>
/// Maps tenant and branding routes, all behind the Admin policy except the anonymous logo download.
/// Creating, changing and deleting tenants needs the SuperAdmin role. Branding and logo writes pass
/// CanManage, which also admits a caller acting on their own tenant. Listing and the dashboard
/// figures cover every tenant for a SuperAdmin and only the caller's own otherwise. Writes recheck
/// the tenant inside store.Sync and record an audit entry. An upload is checked for size and type
/// and copied to memory before the lock is taken. LogoUrl appends the upload time in Unix seconds,
/// so a re-upload in a later second changes the address.
/// </summary>
public static class TenantEndpoints
{
    private const long MaxLogoBytes = 2 * 1024 * 1024;
    private static readonly string[] LogoTypes = ["image/png", "image/jpeg", "image/svg+xml", "image/webp"];

    public static void MapTenantEndpoints(this WebApplication app)
    {
        var tenants = app.MapGroup("api/identity/tenants").RequireAuthorization(Policies.Admin);
        tenants.MapGet("", ListTenants);
        tenants.MapGet("stats", Stats);
        tenants.MapPost("", CreateTenant);
        tenants.MapPut("{id:guid}", UpdateTenant);
        tenants.MapDelete("{id:guid}", DeleteTenant);

        var branding = app.MapGroup("api/identity/branding");
        branding.MapPut("", SaveBranding).RequireAuthorization(Policies.Admin);
        branding.MapPost("{tenantId:guid}/logo", UploadLogo).RequireAuthorization(Policies.Admin).DisableAntiforgery();
        branding.MapDelete("{tenantId:guid}/logo", DeleteLogo).RequireAuthorization(Policies.Admin);
        branding.MapGet("logo/{tenantId:guid}", GetLogo).AllowAnonymous();
    }

    private static bool IsSuperAdmin(ClaimsPrincipal user) => user.IsInRole("SuperAdmin");

    /// <summary>A SuperAdmin manages every tenant; an Admin only their own.</summary>
    private static bool CanManage(ClaimsPrincipal user, Guid tenantId) => IsSuperAdmin(user) || user.TenantId() == tenantId;

    /// <summary>A SuperAdmin sees every tenant; an Admin only their own.</summary>
    private static List<Tenant> ListTenants(ClaimsPrincipal user, Store store)
    {
        lock (store.Sync)
            return store.Tenants.Where(t => IsSuperAdmin(user) || t.Id == user.TenantId()).OrderBy(t => t.CreatedAt).ToList();
    }

    /// <summary>The SaaS dashboard's figures over the tenants the caller sees: active tenants and their active users.</summary>
    private static DashboardStats Stats(ClaimsPrincipal user, Store store)
    {
        var visible = ListTenants(user, store);
        lock (store.Sync)
            return new DashboardStats
            {
                ActiveTenants = visible.Count(t => t.IsActive),
                TotalUsers = store.Users.Count(u => u.IsActive && visible.Any(t => t.Id == u.TenantId)),
            };
    }

    private static IResult CreateTenant(Tenant request, HttpContext http, ClaimsPrincipal user, Store store)
    {
        if (!IsSuperAdmin(user)) return Results.Text("Only a SuperAdmin can create tenants.", statusCode: 403);
        if (string.IsNullOrWhiteSpace(request.Name)) return Results.Text("Name is required.", statusCode: 400);

        var tenant = new Tenant
        {
            Id = Guid.NewGuid(), Name = request.Name.Trim(), IsActive = request.IsActive, CreatedAt = DateTime.UtcNow,
            MaxUsers = request.MaxUsers > 0 ? request.MaxUsers : Store.DefaultMaxUsers,
        };
        lock (store.Sync)
        {
            if (store.Tenants.Any(t => string.Equals(t.Name, tenant.Name, StringComparison.OrdinalIgnoreCase)))
                return Results.Text($"A tenant named '{tenant.Name}' already exists.", statusCode: 409);
            store.Tenants.Add(tenant);
            foreach (var role in new[] { "Admin", "User" })
                store.Roles.Add(new RoleRecord { TenantId = tenant.Id, Name = role });
            store.Branding[tenant.Id] = new TenantBrandingDto { TenantId = tenant.Id };
            store.WriteAudit(http, "Tenant", tenant.Id.ToString(), "Create", $"Tenant created: {tenant.Name}", null, tenant);
        }
        return Results.Created($"/api/identity/tenants/{tenant.Id}", tenant);
    }

    /// <summary>Name, status and user limit; only a SuperAdmin changes a tenant (an Admin cannot lift their own limit).</summary>
    private static IResult UpdateTenant(Guid id, Tenant request, HttpContext http, ClaimsPrincipal user, Store store)
    {
        if (!IsSuperAdmin(user)) return Results.Text("Only a SuperAdmin can change tenants.", statusCode: 403);
        if (string.IsNullOrWhiteSpace(request.Name)) return Results.Text("Name is required.", statusCode: 400);
        if (request.MaxUsers < 1) return Results.Text("The user limit must be at least 1.", statusCode: 400);

        lock (store.Sync)
        {
            var tenant = store.FindTenant(id);
            if (tenant is null) return Results.Text("Tenant not found.", statusCode: 404);
            if (store.Tenants.Any(t => t.Id != id && string.Equals(t.Name, request.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
                return Results.Text($"A tenant named '{request.Name.Trim()}' already exists.", statusCode: 409);
            if (id == user.TenantId() && !request.IsActive)
                return Results.Text("You cannot deactivate your own tenant.", statusCode: 409);
            var old = new { tenant.Name, tenant.IsActive, tenant.MaxUsers };
            tenant.Name = request.Name.Trim();
            tenant.IsActive = request.IsActive;
            tenant.MaxUsers = request.MaxUsers;
            store.WriteAudit(http, "Tenant", tenant.Id.ToString(), "Update", $"Tenant updated: {tenant.Name}", old, new { tenant.Name, tenant.IsActive, tenant.MaxUsers });
            return Results.Ok(tenant);
        }
    }

    private static IResult DeleteTenant(Guid id, HttpContext http, ClaimsPrincipal user, Store store)
    {
        if (!IsSuperAdmin(user)) return Results.Text("Only a SuperAdmin can delete tenants.", statusCode: 403);
        if (id == user.TenantId()) return Results.Text("You cannot delete your own tenant.", statusCode: 409);
        lock (store.Sync)
        {
            if (store.FindTenant(id) is not { } tenant) return Results.Text("Tenant not found.", statusCode: 404);
            store.WriteAudit(http, "Tenant", id.ToString(), "Delete", $"Tenant deleted: {tenant.Name}", tenant, null);
            store.RemoveTenant(id);
        }
        return Results.NoContent();
    }

    /// <summary>The tenant defaults every user of the tenant gets; the logo is kept (the page sends LogoUrl null).</summary>
    private static IResult SaveBranding(TenantBrandingDto request, HttpContext http, ClaimsPrincipal user, Store store)
    {
        var tenantId = request.TenantId == Guid.Empty ? user.TenantId() : request.TenantId;
        if (!CanManage(user, tenantId)) return Results.Text("You cannot change another tenant's branding.", statusCode: 403);
        lock (store.Sync)
        {
            if (store.FindTenant(tenantId) is null) return Results.Text("Tenant not found.", statusCode: 404);
            request.TenantId = tenantId;
            request.LogoUrl = null;
            store.WriteAudit(http, "Tenant", tenantId.ToString(), "Update", "Tenant branding saved", store.Branding.GetValueOrDefault(tenantId), request);
            store.Branding[tenantId] = request;
        }
        return Results.Text("Branding saved.");
    }

    private static async Task<IResult> UploadLogo(Guid tenantId, HttpRequest http, ClaimsPrincipal user, Store store)
    {
        if (!CanManage(user, tenantId)) return Results.Text("You cannot change another tenant's logo.", statusCode: 403);
        if (!http.HasFormContentType) return Results.Text("Send the logo as multipart form data.", statusCode: 400);
        var file = (await http.ReadFormAsync()).Files.GetFile("file");
        if (file is null || file.Length == 0) return Results.Text("No file was sent.", statusCode: 400);
        if (file.Length > MaxLogoBytes) return Results.Text("The logo must be at most 2 MB.", statusCode: 400);
        var type = file.ContentType == "image/jpg" ? "image/jpeg" : file.ContentType;
        if (!LogoTypes.Contains(type)) return Results.Text("Only PNG, JPG, SVG or WEBP images are accepted.", statusCode: 400);

        using var ms = new MemoryStream();
        await file.CopyToAsync(ms);
        lock (store.Sync)
        {
            if (store.FindTenant(tenantId) is null) return Results.Text("Tenant not found.", statusCode: 404);
            store.Logos[tenantId] = new LogoRecord(ms.ToArray(), type, DateTime.UtcNow);
            store.WriteAudit(http.HttpContext, "Tenant", tenantId.ToString(), "Update", $"Tenant logo uploaded: {file.FileName}");
        }
        return Results.Text("Logo uploaded.");
    }

    private static IResult DeleteLogo(Guid tenantId, HttpContext http, ClaimsPrincipal user, Store store)
    {
        if (!CanManage(user, tenantId)) return Results.Text("You cannot change another tenant's logo.", statusCode: 403);
        lock (store.Sync)
        {
            if (!store.Logos.Remove(tenantId)) return Results.Text("No logo to delete.", statusCode: 404);
            store.WriteAudit(http, "Tenant", tenantId.ToString(), "Update", "Tenant logo deleted");
            return Results.Text("Logo deleted.");
        }
    }

    /// <summary>Anonymous, so an &lt;img&gt; (which sends no bearer token) loads it.</summary>
    private static IResult GetLogo(Guid tenantId, Store store)
    {
        lock (store.Sync)
            return store.Logos.TryGetValue(tenantId, out var logo) ? Results.File(logo.Data, logo.ContentType) : Results.NotFound();
    }

    /// <summary>The absolute address of a tenant's logo (the app runs on another origin than the API), or null.</summary>
    public static string? LogoUrl(Store store, Guid tenantId, HttpRequest http) =>
        store.Logos.TryGetValue(tenantId, out var logo)
            ? $"{http.Scheme}://{http.Host}{http.PathBase}/api/identity/branding/logo/{tenantId}?t={new DateTimeOffset(logo.UploadedAt).ToUnixTimeSeconds()}"
            : null;
}
