/*
 * Describes one uploaded workflow file: its id, name, uploader and upload time.
 */
using System;

namespace FendaVio.Shared.Dtos;

public class WorkflowAttachmentDto
{
    public Guid Id { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string UploadedBy { get; set; } = string.Empty;
    public DateTime UploadedAt { get; set; }
}
