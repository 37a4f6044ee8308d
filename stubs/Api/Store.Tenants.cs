// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// Tenant logos (the branding colours live in Store.Branding, the tenants in Store.Tenants).
namespace FendaVio.Api;

public sealed partial class Store
{
    /// <summary>The user limit a tenant created without one gets.</summary>
    public const int DefaultMaxUsers = 10;

    public Dictionary<Guid, LogoRecord> Logos { get; } = new();

    /// <summary>Removes a tenant and everything of it the identity area keeps.</summary>
    public void RemoveTenant(Guid tenantId)
    {
        Tenants.RemoveAll(t => t.Id == tenantId);
        Users.RemoveAll(u => u.TenantId == tenantId);
        Roles.RemoveAll(r => r.TenantId == tenantId);
        Branding.Remove(tenantId);
        Logos.Remove(tenantId);
    }
}

public sealed record LogoRecord(byte[] Data, string ContentType, DateTime UploadedAt);
