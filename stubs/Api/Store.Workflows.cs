// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// Workflow definitions (the designer's GraphData JSON, one record per version) and workflow templates.
// The engine reads definitions from here; instances (Store.Instances) point at them through DefinitionId.
using System.Text.Json;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;

namespace FendaVio.Api;

public sealed partial class Store
{
    public List<WorkflowDefinitionRecord> WorkflowDefinitions { get; } = new();
    public List<TemplateRecord> Templates { get; } = new() { SystemTemplate() };

    /// <summary>A definition that instances use cannot be changed in place: it is saved as a new version instead.</summary>
    public bool DefinitionInUse(Guid definitionId) => Instances.Any(i => i.DefinitionId == definitionId);

    public WorkflowDefinitionRecord? FindWorkflowDefinition(Guid tenantId, Guid id) =>
        WorkflowDefinitions.FirstOrDefault(d => d.TenantId == tenantId && d.Id == id);

    /// <summary>Adds the next version of the definition's family (same root), active, and answers it.</summary>
    public WorkflowDefinitionRecord AddVersion(WorkflowDefinitionRecord of, string name, string? description, string json)
    {
        var version = new WorkflowDefinitionRecord
        {
            TenantId = of.TenantId, RootId = of.Root, Name = name, Description = description, DefinitionJson = json,
            Version = WorkflowDefinitions.Where(d => d.TenantId == of.TenantId && d.Root == of.Root).Max(d => d.Version) + 1,
        };
        WorkflowDefinitions.Add(version);
        return version;
    }

    // Built into every tenant (CreatedBy "system", so the Templates page offers no delete): a one-step approval.
    private static TemplateRecord SystemTemplate()
    {
        var graph = new GraphData
        {
            Nodes =
            {
                new NodeData { Id = "start", Title = "Start", Type = "Start", X = 100, Y = 160, Ports = new() { new PortData { Id = "start-out", Alignment = "Right" } } },
                new NodeData
                {
                    Id = "approval", Title = "Approval", Type = "Approval", X = 360, Y = 140, Approver = "role:Admin",
                    Properties = new() { ["AssignmentType"] = "Role", ["SlaMinutes"] = 1440 },
                    Ports = new()
                    {
                        new PortData { Id = "approval-in", Alignment = "Left" },
                        new PortData { Id = "approval-yes", Alignment = "Right", Label = "Onay" },
                        new PortData { Id = "approval-no", Alignment = "Right", Label = "Red" },
                    },
                },
                new NodeData { Id = "end", Title = "End", Type = "End", X = 660, Y = 160, Ports = new() { new PortData { Id = "end-in", Alignment = "Left" } } },
            },
            Links =
            {
                new LinkData { SourceId = "start", SourcePortId = "start-out", TargetId = "approval", TargetPortId = "approval-in" },
                new LinkData { SourceId = "approval", SourcePortId = "approval-yes", TargetId = "end", TargetPortId = "end-in", Label = "Onay", Color = "#4caf50" },
                new LinkData { SourceId = "approval", SourcePortId = "approval-no", TargetId = "end", TargetPortId = "end-in", Label = "Red", Color = "#f44336" },
            },
        };
        return new TemplateRecord
        {
            TenantId = Guid.Empty, Name = "Simple approval", Category = "General", CreatedBy = "system", IsPublic = true,
            Description = "A request that an Admin approves or rejects.",
            DefinitionJson = JsonSerializer.Serialize(graph),
        };
    }
}

/// <summary>One version of a workflow design. Versions of one workflow share Root (the first version's id).</summary>
public sealed class WorkflowDefinitionRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    /// <summary>Null on the first version; the first version's id on the later ones.</summary>
    public Guid? RootId { get; set; }
    public Guid Root => RootId ?? Id;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string DefinitionJson { get; set; } = string.Empty;
    public int Version { get; set; } = 1;
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public WorkflowDefinitionDto ToDto() => new()
    {
        Id = Id, RootId = RootId, Name = Name, Description = Description, DefinitionJson = DefinitionJson,
        Version = Version, IsActive = IsActive, CreatedAt = CreatedAt,
    };
}

/// <summary>A reusable design; TenantId Guid.Empty means every tenant sees it.</summary>
public sealed class TemplateRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Category { get; set; } = "General";
    public string DefinitionJson { get; set; } = string.Empty;
    public string CreatedBy { get; set; } = string.Empty;
    public bool IsPublic { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public WorkflowTemplateDto ToDto() => new()
    {
        Id = Id, Name = Name, Description = Description, Category = Category, DefinitionJson = DefinitionJson,
        CreatedBy = CreatedBy, IsPublic = IsPublic, CreatedAt = CreatedAt,
    };
}
