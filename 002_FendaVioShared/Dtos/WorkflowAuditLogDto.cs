/*
 * Describes one audit event recorded against a workflow instance within a tenant.
 */
using System;

namespace FendaVio.Shared.Dtos
{
    public class WorkflowAuditLogDto
    {
        public Guid Id { get; set; }
        public Guid TenantId { get; set; }
        public Guid WorkflowInstanceId { get; set; }
        public string EventType { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// StepId, DetailsJson, UserId and IpAddress are nullable; only EventType and Message
        /// default to empty strings.
        /// </summary>
        public string? StepId { get; set; }
        public string? DetailsJson { get; set; }
        public string? UserId { get; set; }
        public string? IpAddress { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
