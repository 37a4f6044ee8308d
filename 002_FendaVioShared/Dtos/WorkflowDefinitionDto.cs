namespace FendaVio.Shared.Dtos;

/// <summary>One version of a workflow design; versions of one workflow share RootId (the first version's id).</summary>
public class WorkflowDefinitionDto
{
    public Guid Id { get; set; }
    public Guid? RootId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>The designer's GraphData as JSON.</summary>
    public string DefinitionJson { get; set; } = string.Empty;
    public int Version { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class CreateWorkflowDefinitionRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string DefinitionJson { get; set; } = string.Empty;
}
