using System;
using System.ComponentModel.DataAnnotations;
using FendaVio.Shared.Interfaces;

namespace FendaVio.Shared.Models;

public class ApplicationDefinition : ITenantEntity
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }

    [Required]
    [MaxLength(100)]
    public string Name { get; set; } = string.Empty; // Title
    [MaxLength(500)]
    public string? Description { get; set; }
    [MaxLength(500)]
    public string? Icon { get; set; } // Image URL or FontAwesome Class

    [MaxLength(255)]
    public string? Url { get; set; } // Target URL for external links
    public int OrderIndex { get; set; } = 0;
    public bool IsActive { get; set; } = true;
    public bool IsPublic { get; set; } = false; // Creates visibility to public for certain apps
    public bool OpenInNewWindow { get; set; } = false;

    // Extended Properties
    public Guid? ParentId { get; set; } // For Sub-applications / Dashboard sections
    public ApplicationType Type { get; set; } = ApplicationType.External;
    public Guid? WorkflowDefinitionId { get; set; } // Associated BPMN process
}
