// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// Organization definitions (departments, titles, positions) of each tenant; users and roles live in Store.cs.
using FendaVio.Shared.Dtos;

namespace FendaVio.Api;

public sealed partial class Store
{
    public static readonly string[] DefinitionTypes = { "Department", "Title", "Position" };

    public List<DefinitionRecord> Definitions { get; } = new();
    private int lastDefinitionId;

    public int NextDefinitionId() => ++lastDefinitionId;

    public RoleRecord? FindRole(Guid tenantId, string name) =>
        Roles.FirstOrDefault(r => r.TenantId == tenantId && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The union of the permissions of the user's roles.</summary>
    public List<string> EffectivePermissions(UserRecord user) =>
        user.Roles.Select(r => FindRole(user.TenantId, r)).SelectMany(r => r?.Permissions ?? new()).Distinct().OrderBy(p => p).ToList();
}

public sealed class DefinitionRecord
{
    public int Id { get; set; }
    public Guid TenantId { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int? ParentId { get; set; }
    /// <summary>The manager's email (DefinitionDialog offers users by email).</summary>
    public string? ManagerId { get; set; }

    public OrganizationDefinitionDto ToDto(IEnumerable<DefinitionRecord> all) => new()
    {
        Id = Id, Type = Type, Name = Name, ParentId = ParentId, ManagerId = ManagerId,
        ParentName = all.FirstOrDefault(d => d.Id == ParentId)?.Name,
    };
}
