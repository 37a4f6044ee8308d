// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// Custom reports and their sharing rows; the figures of /api/reports/* are computed from Store.Instances/Tasks.
using System.Text.Json;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;

namespace FendaVio.Api;

public sealed partial class Store
{
    public List<CustomReportDto> CustomReports { get; } = new();
    public List<CustomReportPermissionDto> ReportPermissions { get; } = new();

    /// <summary>
    /// A report is seen by its owner, and by others of its tenant once it is published and a permission row names
    /// their user (id or email) or one of their roles (ReportPermissionDialog: no rows = only the owner sees it).
    /// </summary>
    public bool CanSeeReport(CustomReportDto report, Guid tenantId, Guid userId, string email, IReadOnlyCollection<string> roles) =>
        report.TenantId == tenantId && (report.CreatedBy == userId || report.IsPublished && ReportPermissions.Any(p =>
            p.CustomReportId == report.Id && (p.AccessType == ReportAccessType.Role
                ? roles.Contains(p.TargetId, StringComparer.OrdinalIgnoreCase)
                : p.TargetId.Equals(userId.ToString(), StringComparison.OrdinalIgnoreCase) || p.TargetId.Equals(email, StringComparison.OrdinalIgnoreCase))));

    /// <summary>The user's full name for an email, or the email when no such user is stored.</summary>
    public string DisplayName(Guid tenantId, string email) =>
        FindUserByEmail(tenantId, email) is { } u && u.FullName.Length > 0 ? u.FullName : email;

    /// <summary>
    /// The rows a report shows: one per instance of its workflow (any version of it; every instance of the tenant
    /// for a Dataset report), keys = the selected fields in order. Dates are UTC; Status is the viewer's number
    /// (0 Running, 1 Completed, 2 Cancelled, 3 Suspended, other statuses as text); `Form.x` is the instance's value x.
    /// </summary>
    public List<OrderedDictionary<string, object?>> ReportRows(CustomReportDto report)
    {
        var fields = JsonSerializer.Deserialize<List<string>>(report.SelectedFieldsJson ?? "[]") ?? new();
        var root = WorkflowDefinitions.FirstOrDefault(d => d.Id == report.WorkflowDefinitionId)?.Root;
        var versions = WorkflowDefinitions.Where(d => d.Root == root).Select(d => (Guid?)d.Id).ToHashSet();
        return Instances
            .Where(i => i.TenantId == report.TenantId &&
                (report.DataSourceType == ReportDataSourceType.Dataset || versions.Contains(i.DefinitionId)))
            .OrderByDescending(i => i.StartedAt)
            .Select(i =>
            {
                using var data = JsonDocument.Parse(string.IsNullOrWhiteSpace(i.ContextDataJson) ? "{}" : i.ContextDataJson);
                var row = new OrderedDictionary<string, object?>();
                foreach (var field in fields)
                    row[field] = field switch
                    {
                        "StartedAt" or "CreatedAt" => Utc(i.StartedAt),
                        "Id" => i.Id,
                        "Initiator" => DisplayName(i.TenantId, i.InitiatorEmail),
                        "Status" => Array.IndexOf(new[] { "Running", "Completed", "Cancelled", "Suspended" }, i.Status) is var n and >= 0 ? n : i.Status,
                        _ when field.StartsWith("Form.") && data.RootElement.ValueKind == JsonValueKind.Object &&
                               data.RootElement.TryGetProperty(field[5..], out var value) => value.Clone(),
                        _ => null,
                    };
                return row;
            })
            .ToList();
    }

    public static DateTime Utc(DateTime value) => DateTime.SpecifyKind(value, DateTimeKind.Utc);

    public static double Hours(DateTime from, DateTime to) => (to - from).TotalHours;
}
