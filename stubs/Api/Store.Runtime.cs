// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// The runtime's history: one workflow audit entry per event of an instance (the Viewer's timeline and path, the
// reports), and the notifications (with their logged e-mails) that the engine sends people.
using System.Text.Json;
using FendaVio.Shared.Dtos;

namespace FendaVio.Api;

public sealed partial class Store
{
    /// <summary>
    /// Events of every instance, oldest first. EventType is Started, StepExecuted (StepId = the node id, one per node
    /// passed, Start and End included), TaskCreated, TaskCompleted, Escalation, Suspended, Resumed, Completed or
    /// Failed; UserId is the acting person's email ("system" for timers); DetailsJson holds the node type and title,
    /// the instance status after the event and, for tasks, the assignee or outcome.
    /// </summary>
    public List<WorkflowAuditLogDto> WorkflowAudit { get; } = new();

    public void LogWorkflowEvent(InstanceRecord instance, string eventType, string? stepId, string message, string? userId, object? details = null)
    {
        lock (Sync)
            WorkflowAudit.Add(new WorkflowAuditLogDto
            {
                Id = Guid.NewGuid(), TenantId = instance.TenantId, WorkflowInstanceId = instance.Id, EventType = eventType,
                Message = message, StepId = stepId, UserId = userId, Timestamp = DateTime.UtcNow,
                DetailsJson = JsonSerializer.Serialize(new { status = instance.Status, details }, JsonSerializerOptions.Web),
            });
    }

    /// <summary>A notification and a logged e-mail for an email, or for each active member of `role:&lt;Role&gt;`.</summary>
    public void Notify(Guid tenantId, string assignee, string title, string message, string type = "Info")
    {
        lock (Sync)
        {
            var emails = assignee.StartsWith("role:", StringComparison.OrdinalIgnoreCase)
                ? Users.Where(u => u.TenantId == tenantId && u.IsActive && u.Roles.Contains(assignee[5..], StringComparer.OrdinalIgnoreCase)).Select(u => u.Email).ToList()
                : [assignee];
            foreach (var email in emails)
            {
                Notifications.Add(new NotificationRecord
                {
                    TenantId = tenantId, UserEmail = email,
                    Notification = new SystemNotificationDto { Id = Guid.NewGuid(), Title = title, Message = message, Type = type, CreatedAt = DateTime.UtcNow },
                });
                LogEmail(tenantId, email, title, message);
            }
        }
    }
}
