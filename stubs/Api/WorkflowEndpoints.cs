// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// /api/user-tasks and /api/workflow-instances: the runtime state of the caller's tenant.
using System.Security.Claims;
using FendaVio.Shared.Dtos;

namespace FendaVio.Api;

public static class WorkflowEndpoints
{
    public static void MapWorkflowEndpoints(this IEndpointRouteBuilder app)
    {
        // Pending tasks assigned to the user's email or to `role:<Role>` for one of the user's roles. The roles are
        // the stored user's (the `roles` query values the UI adds are not trusted); for an address with no stored
        // user, the caller's own roles count when it is the caller's address.
        app.MapGet("api/user-tasks", (string? userEmail, ClaimsPrincipal user, Store store) =>
        {
            var tenantId = user.TenantId();
            var email = user.EmailOrCaller(userEmail);
            lock (store.Sync)
            {
                var roles = store.FindUserByEmail(tenantId, email)?.Roles
                    ?? (string.Equals(email, user.Email(), StringComparison.OrdinalIgnoreCase) ? user.RoleNames() : new List<string>());
                var keys = roles.Select(r => "role:" + r).Append(email).ToHashSet(StringComparer.OrdinalIgnoreCase);
                return store.Tasks
                    .Where(t => t.TenantId == tenantId && t.Status == "Pending" && keys.Contains(t.AssignedTo))
                    .OrderByDescending(t => t.CreatedAt)
                    .Select(t => t.ToDto(store.Instances.FirstOrDefault(i => i.Id == t.WorkflowInstanceId)))
                    .ToList();
            }
        });

        // Without userEmail: every instance of the tenant (the Dashboard's counters). With it: the instances that
        // address started, is the current assignee of, or has a task in.
        app.MapGet("api/workflow-instances", (string? userEmail, ClaimsPrincipal user, Store store) =>
        {
            var tenantId = user.TenantId();
            lock (store.Sync)
            {
                var instances = store.Instances.Where(i => i.TenantId == tenantId);
                if (!string.IsNullOrWhiteSpace(userEmail))
                {
                    var email = user.EmailOrCaller(userEmail);
                    bool Is(string? value) => string.Equals(value, email, StringComparison.OrdinalIgnoreCase);
                    instances = instances.Where(i => Is(i.InitiatorEmail) || Is(i.CurrentAssignee) ||
                        store.Tasks.Any(t => t.WorkflowInstanceId == i.Id && Is(t.AssignedTo)));
                }
                return instances.OrderByDescending(i => i.StartedAt).Select(i => i.ToDto()).ToList();
            }
        });
    }
}
