/*
 * Carries a report's editable settings: the name and description, the selected fields, filters and
 * chart configuration as JSON strings, the visual type and a published flag.
 */
namespace FendaVio.Shared.Dtos;

public class UpdateCustomReportRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? SelectedFieldsJson { get; set; }
    public string? FiltersJson { get; set; }
    public ReportVisualType VisualType { get; set; }
    public string? ChartConfigJson { get; set; }
    public bool IsPublished { get; set; }
}
