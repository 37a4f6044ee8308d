// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// /api/attachments: files of the workflow instances of the caller's tenant (at most 10 MB each).
using System.Security.Claims;

namespace FendaVio.Api;

public static class AttachmentEndpoints
{
    public static void MapAttachmentEndpoints(this WebApplication app)
    {
        var attachments = app.MapGroup("api/attachments");
        attachments.MapGet("instance/{instanceId:guid}", (Guid instanceId, ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
                return store.Attachments.Where(a => a.TenantId == user.TenantId() && a.InstanceId == instanceId)
                    .OrderByDescending(a => a.UploadedAt).Select(a => a.ToDto()).ToList();
        });
        attachments.MapPost("instance/{instanceId:guid}", Upload).DisableAntiforgery();
        attachments.MapGet("{id:guid}", (Guid id, ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
                return Find(store, user, id) is { } a ? Results.File(a.Data, a.ContentType, a.FileName) : Results.Text("Attachment not found.", statusCode: 404);
        });
        attachments.MapDelete("{id:guid}", (Guid id, ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
                return Find(store, user, id) is { } a && store.Attachments.Remove(a) ? Results.Text("Attachment deleted.") : Results.Text("Attachment not found.", statusCode: 404);
        });
    }

    private static AttachmentRecord? Find(Store store, ClaimsPrincipal user, Guid id) =>
        store.Attachments.FirstOrDefault(a => a.Id == id && a.TenantId == user.TenantId());

    private static async Task<IResult> Upload(Guid instanceId, string? uploadedBy, HttpRequest http, ClaimsPrincipal user, Store store)
    {
        if (!http.HasFormContentType) return Results.Text("Send the file as multipart form data.", statusCode: 400);
        var file = (await http.ReadFormAsync()).Files.GetFile("file");
        if (file is null || file.Length == 0) return Results.Text("No file was sent.", statusCode: 400);
        if (file.Length > Store.MaxAttachmentBytes) return Results.Text("The file must be at most 10 MB.", statusCode: 413);

        using var ms = new MemoryStream();
        await file.CopyToAsync(ms);
        var tenantId = user.TenantId();
        lock (store.Sync)
        {
            if (!store.Instances.Any(i => i.Id == instanceId && i.TenantId == tenantId))
                return Results.Text("Workflow instance not found.", statusCode: 404);
            var record = new AttachmentRecord
            {
                TenantId = tenantId, InstanceId = instanceId, FileName = Path.GetFileName(file.FileName),
                ContentType = string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType,
                Data = ms.ToArray(), UploadedBy = user.EmailOrCaller(uploadedBy),
            };
            store.Attachments.Add(record);
            return Results.Ok(record.ToDto());
        }
    }
}
