/*
 * Records one sent e-mail: time, recipient, subject and body, whether sending succeeded, and an
 * optional error message.
 */
namespace FendaVio.Shared.Dtos;

public class EmailLogDto
{
    public DateTime SentAt { get; set; }
    public string To { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
