// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// Files attached to workflow instances (the attachments panel of the viewer and the task page), kept in memory.
using FendaVio.Shared.Dtos;

namespace FendaVio.Api;

public sealed partial class Store
{
    public const long MaxAttachmentBytes = 10 * 1024 * 1024;

    public List<AttachmentRecord> Attachments { get; } = new();
}

public sealed class AttachmentRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid InstanceId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = "application/octet-stream";
    public byte[] Data { get; set; } = [];
    public string UploadedBy { get; set; } = string.Empty;
    public DateTime UploadedAt { get; set; } = DateTime.UtcNow;

    public WorkflowAttachmentDto ToDto() => new() { Id = Id, FileName = FileName, UploadedBy = UploadedBy, UploadedAt = UploadedAt };
}
