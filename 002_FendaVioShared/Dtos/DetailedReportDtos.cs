/*
 * Defines a detailed report's filter, whose criteria are all nullable, and the row shape: one
 * instance with its workflow and initiator names, start and completion times, status and current
 * step.
 */
namespace FendaVio.Shared.Dtos;

public class DetailedReportFilter
{
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? Status { get; set; }
    public string? WorkflowDefinitionId { get; set; }
    public string? InitiatorUserId { get; set; }
    public Guid? TenantId { get; set; }
}

public class DetailedReportItemDto
{
    public Guid InstanceId { get; set; }
    public string WorkflowName { get; set; } = string.Empty;
    public string InitiatorName { get; set; } = string.Empty;
    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string Status { get; set; } = string.Empty;
    public string CurrentStep { get; set; } = string.Empty;
}
