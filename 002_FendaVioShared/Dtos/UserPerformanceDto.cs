/*
 * Holds one user's totals of completed, approved and rejected tasks, with average and maximum
 * response times in hours.
 */
namespace FendaVio.Shared.Dtos;

public class UserPerformanceDto
{
    public string FullName { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public int TotalTasksCompleted { get; set; }
    public int TotalTasksApproved { get; set; }
    public int TotalTasksRejected { get; set; }
    public double AverageResponseTimeHours { get; set; }
    public double MaxResponseTimeHours { get; set; }
}
