using System;
using System.ComponentModel.DataAnnotations;
using FendaVio.Shared.Interfaces;

namespace FendaVio.Shared.Models;

public class ApplicationPermission : ITenantEntity
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }

    // linked to a specific application
    public Guid ApplicationId { get; set; }
    
    // linked to an identity role or user
    public string? RoleId { get; set; }
    /// <summary>
    /// Both RoleId and UserId are nullable; the model requires neither.
    /// </summary>
    public string? UserId { get; set; }

    /// <summary>
    /// A new permission grants both view and execute by default.
    /// </summary>
    public bool CanView { get; set; } = true;
    public bool CanExecute { get; set; } = true;
}
