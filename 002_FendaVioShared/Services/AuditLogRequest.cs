/*
 * Describes one audit entry to write: action, entity name and id, with an optional description and
 * old and new values.
 */
namespace FendaVio.Shared.Services;

public class AuditLogRequest
{
    public string Action { get; set; } = string.Empty;
    public string EntityName { get; set; } = string.Empty;
    public string EntityId { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? OldValues { get; set; }
    public string? NewValues { get; set; }
}
