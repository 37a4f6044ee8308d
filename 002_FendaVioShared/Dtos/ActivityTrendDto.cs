/*
 * Carries one date's counts of started, completed and failed items.
 */
namespace FendaVio.Shared.Dtos;

public class ActivityTrendDto
{
    public DateTime Date { get; set; }
    public int StartedCount { get; set; }
    public int CompletedCount { get; set; }
    public int FailedCount { get; set; }
}
