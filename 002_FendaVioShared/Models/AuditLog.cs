using System;
using System.ComponentModel.DataAnnotations;
using FendaVio.Shared.Interfaces;

namespace FendaVio.Shared.Models;

public class AuditLog : ITenantEntity
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }

    [Required]
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    [MaxLength(255)]
    public string? UserId { get; set; }

    [MaxLength(255)]
    public string? UserName { get; set; }

    /// <summary>
    /// Empty defaults fail [Required] validation, so callers must set Action and EntityName.
    /// </summary>
    [Required]
    [MaxLength(50)]
    public string Action { get; set; } = string.Empty; // Create, Update, Delete, Login, etc.

    [Required]
    [MaxLength(100)]
    public string EntityName { get; set; } = string.Empty; // Task, User, WorkflowInstance, etc.

    [MaxLength(100)]
    public string? EntityId { get; set; } // ID of the object changed

    /// <summary>
    /// Old and new states have no MaxLength, so any size is accepted.
    /// </summary>
    public string? OldValues { get; set; } // JSON representation of old state

    public string? NewValues { get; set; } // JSON representation of new state

    [MaxLength(50)]
    public string? IpAddress { get; set; }

    [MaxLength(500)]
    public string? UserAgent { get; set; }

    public string? Description { get; set; } // Optional human-readable context
}
