// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// /api/user-tasks and /api/workflow-instances: the runtime state of the caller's tenant; starting, resuming and
// completing go through the WorkflowEngine. /api/scripting/execute runs a form field's script.
using System.Security.Claims;
using System.Text.Json;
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

        app.MapGet("api/workflow-instances/{id:guid}", (Guid id, ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
                return store.Instances.FirstOrDefault(i => i.Id == id && i.TenantId == user.TenantId()) is { } instance
                    ? Results.Ok(instance.ToDetailsDto()) : Results.Text("Workflow instance not found.", statusCode: 404);
        });

        // StartWorkflow posts to the first, the Workflows list to the second; both answer the new instance's id.
        app.MapPost("api/workflow-instances", StartInstance);
        app.MapPost("api/workflow-execution/start", StartInstance);

        app.MapPost("api/workflow-instances/resume", async (ResumeWorkflowRequest request, ClaimsPrincipal user, Store store) =>
        {
            InstanceRecord? instance;
            lock (store.Sync)
                instance = store.Instances.FirstOrDefault(i => i.Id == request.InstanceId && i.TenantId == user.TenantId());
            if (instance is null) return Results.Text("Workflow instance not found.", statusCode: 404);
            if (instance.Status != "Suspended") return Results.Text($"Only a suspended workflow can be resumed; this one is {instance.Status}.", statusCode: 409);
            await WorkflowEngine.Resume(store, instance, request.Approved, request.Comment, user.Email());
            return Results.Ok(new { instanceId = instance.Id, instance.Status });
        });

        app.MapGet("api/user-tasks/{id:guid}", (Guid id, ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
                return store.Tasks.FirstOrDefault(t => t.Id == id && t.TenantId == user.TenantId()) is { } task
                    ? Results.Ok(task.ToDto(store.Instances.FirstOrDefault(i => i.Id == task.WorkflowInstanceId)))
                    : Results.Text("Task not found.", statusCode: 404);
        });

        // The caller (from the token, not the body) must be the assignee or hold the assigned role.
        app.MapPost("api/user-tasks/{id:guid}/complete", async (Guid id, TaskCompletionRequest request, ClaimsPrincipal user, Store store) =>
        {
            TaskRecord? task;
            lock (store.Sync)
            {
                task = store.Tasks.FirstOrDefault(t => t.Id == id && t.TenantId == user.TenantId());
                if (task is null) return Results.Text("Task not found.", statusCode: 404);
                if (task.Status != "Pending") return Results.Text("This task has already been completed.", statusCode: 409);
                var keys = user.RoleNames().Select(r => "role:" + r).Append(user.Email());
                if (!keys.Contains(task.AssignedTo, StringComparer.OrdinalIgnoreCase))
                    return Results.Text($"This task is assigned to {task.AssignedTo}.", statusCode: 403);
                task.Status = "Completed";
            }
            await WorkflowEngine.CompleteTask(store, task, request, user.Email());
            lock (store.Sync)
                return Results.Ok(task.ToDto(store.Instances.FirstOrDefault(i => i.Id == task.WorkflowInstanceId)));
        });

        // Body: ScriptRequest. The model's keys are globals too; the script changes `model` and `ui`.
        app.MapPost("api/scripting/execute", (ScriptRequest request) =>
        {
            try
            {
                var (model, ui) = WorkflowEngine.RunScript(request.Script ?? "", JsonSerializer.Serialize(request.Model ?? new()), JsonSerializer.Serialize(request.UI ?? new()));
                return new ScriptResponse(JsonSerializer.Deserialize<Dictionary<string, object?>>(model)!,
                    JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(ui), true, null);
            }
            catch (Exception ex)
            {
                return new ScriptResponse(request.Model ?? new(), request.UI, false, ex.InnerException?.Message ?? ex.Message);
            }
        });
    }

    private static async Task<IResult> StartInstance(StartWorkflowRequest request, ClaimsPrincipal user, Store store)
    {
        WorkflowDefinitionRecord? definition;
        lock (store.Sync)
            definition = store.FindWorkflowDefinition(user.TenantId(), request.DefinitionId);
        if (definition is null) return Results.Text("Workflow definition not found.", statusCode: 404);
        if (!definition.IsActive) return Results.Text($"\"{definition.Name}\" v{definition.Version} is not active.", statusCode: 400);
        try
        {
            var instance = await WorkflowEngine.Start(store, definition, user.Email(), request.Inputs);
            return Results.Ok(new { instanceId = instance.Id, instance.Status });
        }
        catch (InvalidOperationException ex)
        {
            return Results.Text(ex.Message, statusCode: 400);
        }
    }
}
