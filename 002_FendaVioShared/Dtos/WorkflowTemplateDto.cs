/*
 * Carries a workflow template: name, description, category (default "General"), designer JSON,
 * creator, creation time and a public flag.
 */
namespace FendaVio.Shared.Dtos;

/// <summary>A reusable workflow design; CreatedBy "system" marks a built-in template.</summary>
public class WorkflowTemplateDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Category { get; set; } = "General";
    public string DefinitionJson { get; set; } = string.Empty;
    public string CreatedBy { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public bool IsPublic { get; set; }
}
