// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// The designer's calls: /api/workflow-definitions (versions of workflow designs), /api/templates and
// /api/scripting/validate (a node's pre/post script parsed by Jint, the engine that runs it).
using System.Security.Claims;
using FendaVio.Shared.Dtos;
using Jint;

namespace FendaVio.Api;

public static class DesignerEndpoints
{
    // UpdateWorkflow offers "save as new version" when the refusal holds "kullanıldığı" or "güncellenemez".
    public const string InUseText =
        "Bu iş akışı tanımı çalışan süreçlerde kullanıldığı için güncellenemez. Değişiklikleri yeni sürüm olarak kaydedin.";

    public static void MapDesignerEndpoints(this IEndpointRouteBuilder app)
    {
        var definitions = app.MapGroup("api/workflow-definitions");

        definitions.MapGet("", (ClaimsPrincipal user, Store store) =>
        {
            var tenantId = user.TenantId();
            lock (store.Sync)
                return store.WorkflowDefinitions.Where(d => d.TenantId == tenantId)
                    .OrderBy(d => d.CreatedAt).Select(d => d.ToDto()).ToList();
        });

        definitions.MapGet("{id:guid}", (Guid id, ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
                return store.FindWorkflowDefinition(user.TenantId(), id) is { } d ? Results.Ok(d.ToDto()) : Results.NotFound();
        });

        definitions.MapPost("", (CreateWorkflowDefinitionRequest request, ClaimsPrincipal user, Store store) =>
        {
            if (string.IsNullOrWhiteSpace(request.Name)) return Results.Text("Name is required.", statusCode: 400);
            var record = new WorkflowDefinitionRecord
            {
                TenantId = user.TenantId(), Name = request.Name.Trim(), Description = request.Description,
                DefinitionJson = request.DefinitionJson ?? string.Empty,
            };
            lock (store.Sync) store.WorkflowDefinitions.Add(record);
            return Results.Ok(record.Id);
        });

        definitions.MapPut("{id:guid}", (Guid id, CreateWorkflowDefinitionRequest request, ClaimsPrincipal user, Store store) =>
        {
            if (string.IsNullOrWhiteSpace(request.Name)) return Results.Text("Name is required.", statusCode: 400);
            lock (store.Sync)
            {
                if (store.FindWorkflowDefinition(user.TenantId(), id) is not { } d) return Results.NotFound();
                if (store.DefinitionInUse(id)) return Results.Text(InUseText, statusCode: 409);
                d.Name = request.Name.Trim();
                d.Description = request.Description;
                d.DefinitionJson = request.DefinitionJson ?? string.Empty;
                return Results.NoContent();
            }
        });

        // A copy of the posted design as the next version of the workflow that `id` belongs to; answers its id.
        definitions.MapPost("{id:guid}/versions", (Guid id, CreateWorkflowDefinitionRequest request, ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
            {
                if (store.FindWorkflowDefinition(user.TenantId(), id) is not { } d) return Results.NotFound();
                var name = string.IsNullOrWhiteSpace(request.Name) ? d.Name : request.Name.Trim();
                return Results.Ok(store.AddVersion(d, name, request.Description, request.DefinitionJson ?? d.DefinitionJson).Id);
            }
        });

        definitions.MapPut("{id:guid}/toggle-active", (Guid id, ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
            {
                if (store.FindWorkflowDefinition(user.TenantId(), id) is not { } d) return Results.NotFound();
                d.IsActive = !d.IsActive;
                return Results.Ok(d.IsActive);
            }
        });

        definitions.MapDelete("{id:guid}", (Guid id, ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
            {
                if (store.FindWorkflowDefinition(user.TenantId(), id) is not { } d) return Results.Text("Workflow definition not found.", statusCode: 404);
                if (store.DefinitionInUse(id)) return Results.Text("This version is used by workflow instances and cannot be deleted.", statusCode: 409);
                store.WorkflowDefinitions.Remove(d);
                return Results.NoContent();
            }
        });

        var templates = app.MapGroup("api/templates");

        // The tenant's templates and the built-in ones, newest first.
        templates.MapGet("", (ClaimsPrincipal user, Store store) =>
        {
            var tenantId = user.TenantId();
            lock (store.Sync)
                return store.Templates.Where(t => t.TenantId == tenantId || t.TenantId == Guid.Empty)
                    .OrderByDescending(t => t.CreatedAt).Select(t => t.ToDto()).ToList();
        });

        templates.MapPost("", (WorkflowTemplateDto request, ClaimsPrincipal user, Store store) =>
        {
            if (string.IsNullOrWhiteSpace(request.Name)) return Results.Text("Template name is required.", statusCode: 400);
            var record = new TemplateRecord
            {
                TenantId = user.TenantId(), Name = request.Name.Trim(), Description = request.Description,
                Category = string.IsNullOrWhiteSpace(request.Category) ? "General" : request.Category,
                DefinitionJson = request.DefinitionJson ?? string.Empty, IsPublic = request.IsPublic, CreatedBy = user.Email(),
            };
            lock (store.Sync) store.Templates.Add(record);
            return Results.Ok(record.Id);
        });

        templates.MapDelete("{id:guid}", (Guid id, ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
            {
                var t = store.Templates.FirstOrDefault(x => x.Id == id && (x.TenantId == user.TenantId() || x.TenantId == Guid.Empty));
                if (t is null) return Results.Text("Template not found.", statusCode: 404);
                if (t.CreatedBy == "system") return Results.Text("Built-in templates cannot be deleted.", statusCode: 400);
                store.Templates.Remove(t);
                return Results.NoContent();
            }
        });

        // Parses without running: the answer says whether Jint accepts the script and, if not, why.
        app.MapPost("api/scripting/validate", (ValidateScriptRequest request) =>
        {
            try
            {
                Engine.PrepareScript(request.Script ?? string.Empty);
                return new ValidateScriptResponse(true, null);
            }
            catch (Exception ex)
            {
                return new ValidateScriptResponse(false, ex.InnerException?.Message ?? ex.Message);
            }
        });
    }
}
