/*
 * Carries four dashboard counts and two lists, service health results and recent audit entries,
 * which start empty rather than null.
 */
using System.Collections.Generic;
using FendaVio.Shared.Models;

namespace FendaVio.Shared.Models;

public class DashboardStats
{
    public int ActiveTenants { get; set; }
    public int TotalUsers { get; set; }
    public int DailyLogs { get; set; }
    public int SystemErrors { get; set; }
    public List<ServiceHealthResult> ServiceStatuses { get; set; } = new();
    public List<AuditLog> RecentTenantActivities { get; set; } = new();
}
