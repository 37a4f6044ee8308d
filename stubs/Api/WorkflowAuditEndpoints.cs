// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// /api/workflow-audit/{instanceId}: the history the engine logged for one instance of the caller's tenant, oldest first.
using System.Security.Claims;

namespace FendaVio.Api;

public static class WorkflowAuditEndpoints
{
    public static void MapWorkflowAuditEndpoints(this WebApplication app)
    {
        app.MapGet("api/workflow-audit/{instanceId:guid}", (Guid instanceId, ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
                return store.WorkflowAudit.Where(e => e.TenantId == user.TenantId() && e.WorkflowInstanceId == instanceId).ToList();
        });
    }
}
