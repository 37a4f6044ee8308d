/*
 * Summary shapes for workflow reporting: overall counts, per-workflow performance figures, and
 * per-step duration statistics.
 */
namespace FendaVio.Shared.Dtos
{
    public class DashboardSummaryDto
    {
        public int TotalWorkflows { get; set; }
        public int CompletedWorkflows { get; set; }
        public int ActiveWorkflows { get; set; }
        public int FailedWorkflows { get; set; }
        public int PendingTasks { get; set; }
        /// <summary>
        /// Durations are doubles in hours, so fractions of an hour are kept.
        /// </summary>
        public double AverageCompletionTimeHours { get; set; }
    }

    public class WorkflowPerformanceDto
    {
        public string WorkflowName { get; set; } = string.Empty;
        public int TotalInstances { get; set; }
        public int CompletedInstances { get; set; }
        public double AverageDurationHours { get; set; }
        /// <summary>
        /// SuccessRate is a double with no range enforced here.
        /// </summary>
        public double SuccessRate { get; set; }
    }

    public class SlaReportDto
    {
        public string WorkflowName { get; set; } = string.Empty;
        public string StepName { get; set; } = string.Empty;
        public double AverageDurationHours { get; set; }
        public double MaxDurationHours { get; set; }
        public double MinDurationHours { get; set; }
        /// <summary>
        /// SampleCount sits beside the three duration figures, and nothing here ties them together
        /// or checks that the maximum is at least the minimum.
        /// </summary>
        public int SampleCount { get; set; }
    }
}
