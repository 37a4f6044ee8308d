// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// /api/customreports (the caller's visible reports, owner-only changes, execute, sharing) and /api/reports/*
// (statistics computed from the stored instances and tasks: the caller's tenant, or for a SuperAdmin the
// tenant asked for, else all tenants).
using System.Security.Claims;
using FendaVio.Shared.Dtos;

namespace FendaVio.Api;

public static class ReportEndpoints
{
    // The details body as the page sends it; the dates keep their offset so the end date covers the caller's whole day.
    private sealed record DetailsFilter(DateTimeOffset? StartDate, DateTimeOffset? EndDate, string? Status,
        string? WorkflowDefinitionId, string? InitiatorUserId, Guid? TenantId);

    public static void MapReportEndpoints(this IEndpointRouteBuilder app)
    {
        var custom = app.MapGroup("api/customreports");

        // The page's tenantId/userId/userRoles query values are not trusted: the caller is the token's.
        custom.MapGet("", (ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
                return store.CustomReports.Where(r => CanSee(store, r, user)).OrderByDescending(r => r.CreatedAt).ToList();
        });

        custom.MapGet("{id:guid}", (Guid id, ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
                return Find(store, id, user) is { } r ? Results.Ok(r) : Results.NotFound();
        });

        custom.MapPost("", (CreateCustomReportRequest body, HttpContext http, Store store) =>
        {
            if (string.IsNullOrWhiteSpace(body.Name))
                return Results.Text("Name is required.", statusCode: 400);
            var report = new CustomReportDto
            {
                Id = Guid.NewGuid(), Name = body.Name.Trim(), Description = body.Description, WorkflowDefinitionId = body.WorkflowDefinitionId,
                DataSourceType = body.DataSourceType, SelectedFieldsJson = body.SelectedFieldsJson, FiltersJson = body.FiltersJson,
                VisualType = body.VisualType, ChartConfigJson = body.ChartConfigJson, IsPublished = body.IsPublished,
                TenantId = http.User.TenantId(), CreatedBy = http.User.UserId(), CreatedAt = DateTime.UtcNow,
            };
            lock (store.Sync) store.CustomReports.Add(report);
            store.WriteAudit(http, "CustomReport", report.Id.ToString(), "Create", $"Report '{report.Name}' created", newValues: report);
            return Results.Created($"/api/customreports/{report.Id}", report);
        });

        custom.MapPut("{id:guid}", (Guid id, UpdateCustomReportRequest body, HttpContext http, Store store) =>
        {
            if (string.IsNullOrWhiteSpace(body.Name))
                return Results.Text("Name is required.", statusCode: 400);
            return Owned(store, id, http, "Update", r =>
            {
                r.Name = body.Name.Trim(); r.Description = body.Description; r.SelectedFieldsJson = body.SelectedFieldsJson;
                r.FiltersJson = body.FiltersJson; r.VisualType = body.VisualType; r.ChartConfigJson = body.ChartConfigJson;
                r.IsPublished = body.IsPublished;
            });
        });

        custom.MapDelete("{id:guid}", (Guid id, HttpContext http, Store store) => Owned(store, id, http, "Delete", r =>
        {
            store.CustomReports.Remove(r);
            store.ReportPermissions.RemoveAll(p => p.CustomReportId == r.Id);
        }));

        // The viewer posts its (empty) filters; the rows follow the report's selected fields.
        custom.MapPost("{id:guid}/execute", (Guid id, ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
                return Find(store, id, user) is { } r ? Results.Ok(store.ReportRows(r)) : Results.NotFound();
        });

        custom.MapGet("{id:guid}/permissions", (Guid id, HttpContext http, Store store) =>
        {
            lock (store.Sync)
                return Find(store, id, http.User) is not { } r ? Results.NotFound()
                    : r.CreatedBy != http.User.UserId() ? Results.Text("Only the owner can share this report.", statusCode: 403)
                    : Results.Ok(store.ReportPermissions.Where(p => p.CustomReportId == id).ToList());
        });

        // Replaces the report's permission rows and sets its published state (ReportPermissionDialog's Save).
        custom.MapPut("{id:guid}/permissions", (Guid id, bool isPublished, List<CustomReportPermissionDto> body, HttpContext http, Store store) =>
            Owned(store, id, http, "Share", r =>
            {
                r.IsPublished = isPublished;
                store.ReportPermissions.RemoveAll(p => p.CustomReportId == id);
                store.ReportPermissions.AddRange(body.Where(p => !string.IsNullOrWhiteSpace(p.TargetId)).Select(p => new CustomReportPermissionDto
                {
                    Id = p.Id == Guid.Empty ? Guid.NewGuid() : p.Id, CustomReportId = id, AccessType = p.AccessType,
                    TargetId = p.TargetId.Trim(), TargetName = p.TargetName,
                }));
            }));

        var reports = app.MapGroup("api/reports");

        reports.MapGet("dashboard", (Guid? tenantId, ClaimsPrincipal user, Store store) =>
        {
            var inScope = Scope(user, tenantId);
            lock (store.Sync)
            {
                var instances = store.Instances.Where(i => inScope(i.TenantId)).ToList();
                var completed = instances.Where(i => i.Status == "Completed" && i.CompletedAt.HasValue).ToList();
                return new DashboardSummaryDto
                {
                    TotalWorkflows = instances.Count,
                    CompletedWorkflows = instances.Count(i => i.Status == "Completed"),
                    ActiveWorkflows = instances.Count(i => i.Status is "Running" or "Suspended"),
                    FailedWorkflows = instances.Count(i => i.Status == "Failed"),
                    PendingTasks = store.Tasks.Count(t => inScope(t.TenantId) && t.Status == "Pending"),
                    AverageCompletionTimeHours = completed.Count == 0 ? 0 : completed.Average(i => Store.Hours(i.StartedAt, i.CompletedAt!.Value)),
                };
            }
        });

        // The last 14 days (UTC), oldest first: instances started, completed and failed on each day.
        reports.MapGet("trends", (Guid? tenantId, ClaimsPrincipal user, Store store) =>
        {
            var inScope = Scope(user, tenantId);
            lock (store.Sync)
            {
                var instances = store.Instances.Where(i => inScope(i.TenantId)).ToList();
                return Enumerable.Range(0, 14).Select(n => DateTime.UtcNow.Date.AddDays(n - 13)).Select(day => new ActivityTrendDto
                {
                    Date = day,
                    StartedCount = instances.Count(i => i.StartedAt.Date == day),
                    CompletedCount = instances.Count(i => i.Status == "Completed" && i.CompletedAt?.Date == day),
                    FailedCount = instances.Count(i => i.Status == "Failed" && (i.CompletedAt ?? i.StartedAt).Date == day),
                }).ToList();
            }
        });

        // Per workflow: success rate = completed share in percent, average duration over the completed ones.
        reports.MapGet("performance", (Guid? tenantId, ClaimsPrincipal user, Store store) =>
        {
            var inScope = Scope(user, tenantId);
            lock (store.Sync)
                return store.Instances.Where(i => inScope(i.TenantId)).GroupBy(i => i.DefinitionName).Select(g =>
                {
                    var done = g.Where(i => i.Status == "Completed" && i.CompletedAt.HasValue).ToList();
                    return new WorkflowPerformanceDto
                    {
                        WorkflowName = g.Key, TotalInstances = g.Count(), CompletedInstances = g.Count(i => i.Status == "Completed"),
                        SuccessRate = g.Count(i => i.Status == "Completed") * 100.0 / g.Count(),
                        AverageDurationHours = done.Count == 0 ? 0 : done.Average(i => Store.Hours(i.StartedAt, i.CompletedAt!.Value)),
                    };
                }).OrderByDescending(p => p.TotalInstances).ToList();
        });

        // Tasks someone completed, per workflow and step: how long they stayed open (created to completed), in hours.
        reports.MapGet("sla", (Guid? tenantId, ClaimsPrincipal user, Store store) =>
        {
            var inScope = Scope(user, tenantId);
            lock (store.Sync)
                return Handled(store, inScope)
                    .GroupBy(t => (Workflow: store.Instances.FirstOrDefault(i => i.Id == t.WorkflowInstanceId)?.DefinitionName ?? string.Empty, t.StepName))
                    .Select(g =>
                    {
                        var hours = g.Select(t => Store.Hours(t.CreatedAt, t.CompletedAt!.Value)).ToList();
                        return new SlaReportDto
                        {
                            WorkflowName = g.Key.Workflow, StepName = g.Key.StepName, SampleCount = hours.Count,
                            AverageDurationHours = hours.Average(), MaxDurationHours = hours.Max(), MinDurationHours = hours.Min(),
                        };
                    }).OrderByDescending(s => s.AverageDurationHours).ToList();
        });

        // Per user who completed tasks: approvals, rejections (the task's Approved flag, as the engine sets it), and
        // response time (task created to completed).
        reports.MapGet("user-performance", (Guid? tenantId, ClaimsPrincipal user, Store store) =>
        {
            var inScope = Scope(user, tenantId);
            lock (store.Sync)
                return Handled(store, inScope).GroupBy(t => (t.TenantId, Email: t.CompletedBy!.ToLowerInvariant()))
                    .Select(g =>
                    {
                        var hours = g.Select(t => Store.Hours(t.CreatedAt, t.CompletedAt!.Value)).ToList();
                        return new UserPerformanceDto
                        {
                            FullName = store.DisplayName(g.Key.TenantId, g.Key.Email), UserName = g.Key.Email,
                            TotalTasksCompleted = g.Count(), TotalTasksApproved = g.Count(t => t.Approved == true), TotalTasksRejected = g.Count(t => t.Approved == false),
                            AverageResponseTimeHours = hours.Average(), MaxResponseTimeHours = hours.Max(),
                        };
                    }).OrderByDescending(u => u.TotalTasksCompleted).ToList();
        });

        // Instances started in the range (the end date counts to the end of its day), newest first.
        reports.MapPost("details", (DetailsFilter filter, ClaimsPrincipal user, Store store) =>
        {
            var inScope = Scope(user, filter.TenantId);
            var end = filter.EndDate is { } e ? new DateTimeOffset(e.Date.AddDays(1), e.Offset).UtcDateTime : (DateTime?)null;
            lock (store.Sync)
            {
                var initiator = Guid.TryParse(filter.InitiatorUserId, out var uid) ? store.Users.FirstOrDefault(u => u.Id == uid)?.Email ?? "?" : null;
                return store.Instances
                    .Where(i => inScope(i.TenantId)
                        && (filter.StartDate is null || i.StartedAt >= filter.StartDate.Value.UtcDateTime)
                        && (end is null || i.StartedAt < end)
                        && (string.IsNullOrEmpty(filter.Status) || i.Status == filter.Status)
                        && (string.IsNullOrEmpty(filter.WorkflowDefinitionId) || i.DefinitionId.ToString() == filter.WorkflowDefinitionId)
                        && (initiator is null || string.Equals(i.InitiatorEmail, initiator, StringComparison.OrdinalIgnoreCase)))
                    .OrderByDescending(i => i.StartedAt)
                    .Select(i => new DetailedReportItemDto
                    {
                        InstanceId = i.Id, WorkflowName = i.DefinitionName, InitiatorName = store.DisplayName(i.TenantId, i.InitiatorEmail),
                        StartedAt = Store.Utc(i.StartedAt), CompletedAt = i.CompletedAt is { } c ? Store.Utc(c) : null,
                        Status = i.Status, CurrentStep = i.ToDto().CurrentStep, // the step's title, as the other lists show it
                    }).ToList();
            }
        });
    }

    private static bool CanSee(Store store, CustomReportDto report, ClaimsPrincipal user) =>
        store.CanSeeReport(report, user.TenantId(), user.UserId(), user.Email(), user.RoleNames());

    private static CustomReportDto? Find(Store store, Guid id, ClaimsPrincipal user) =>
        store.CustomReports.FirstOrDefault(r => r.Id == id && CanSee(store, r, user));

    /// <summary>Applies a change to a report the caller sees: 404 when unseen, 403 unless the caller owns it.</summary>
    private static IResult Owned(Store store, Guid id, HttpContext http, string action, Action<CustomReportDto> change)
    {
        CustomReportDto? report;
        lock (store.Sync)
        {
            report = Find(store, id, http.User);
            if (report is null) return Results.NotFound();
            if (report.CreatedBy != http.User.UserId()) return Results.Text("Only the owner can change this report.", statusCode: 403);
            change(report);
        }
        store.WriteAudit(http, "CustomReport", id.ToString(), action, $"Report '{report.Name}' {action.ToLowerInvariant()}", newValues: action == "Delete" ? null : report);
        return Results.Ok();
    }

    /// <summary>The caller's tenant; a SuperAdmin sees the tenant asked for, or all when none is asked.</summary>
    private static Func<Guid, bool> Scope(ClaimsPrincipal user, Guid? tenantId)
    {
        var own = user.TenantId();
        return user.IsInRole("SuperAdmin") ? t => tenantId is null || t == tenantId : t => t == own;
    }

    /// <summary>The completed tasks of the scope that a user decided (not those a Terminate node closed).</summary>
    private static IEnumerable<TaskRecord> Handled(Store store, Func<Guid, bool> inScope) =>
        store.Tasks.Where(t => inScope(t.TenantId) && t.Status == "Completed" && t.CompletedAt.HasValue && !string.IsNullOrEmpty(t.CompletedBy));
}
