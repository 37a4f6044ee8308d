/*
 * Carries one notification with title, message, read flag and creation time; Type defaults to
 * "Info".
 */
using System;

namespace FendaVio.Shared.Dtos;

public class SystemNotificationDto
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Type { get; set; } = "Info";
    public bool IsRead { get; set; }
    public DateTime CreatedAt { get; set; }
}
