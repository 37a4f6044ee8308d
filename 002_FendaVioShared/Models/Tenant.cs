/*
 * A tenant record: id, name, active flag, creation time and a user limit.
 */
using System;

namespace FendaVio.Shared.Models;

public class Tenant
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public int MaxUsers { get; set; }
}
