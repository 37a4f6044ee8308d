/*
 * Audit log record that adds only an optional tenant name.
 */
using FendaVio.Shared.Models;

namespace FendaVio.Shared.Dtos;

public class AuditLogDetailDto : AuditLog
{
    public string? TenantName { get; set; }
}
