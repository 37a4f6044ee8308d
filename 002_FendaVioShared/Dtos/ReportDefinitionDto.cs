/*
 * Enumerations for a report's data source, visual type and access kind.
 */
namespace FendaVio.Shared.Dtos
{
    public enum ReportDataSourceType { Workflow, Dataset }
    public enum ReportVisualType { Table, BarChart, LineChart, PieChart, Metric }
    public enum ReportAccessType { User, Role }
}
