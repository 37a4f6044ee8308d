// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// System settings (api/settings and api/identity/settings share one store), the audit log (api/audit-logs) and
// the AI assistant (api/ai/*). The AI provider is a plain stand-in: it never calls the configured base URL, it
// answers from the prompt, the page and the tenant's indexed records, and says that it is a stand-in.
using System.Security.Claims;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;

namespace FendaVio.Api;

/// <summary>
/// Maps the settings routes once under each of two prefixes, an Admin-policy paged audit log and
/// the AI routes; each handler takes the tenant from the caller's claims and locks store.Sync
/// around its Store access. Process picks provider, base URL and model from the request, then the
/// tenant's setting, then a built-in default. It answers with text it builds locally, adding up to
/// three indexed chunks that contain a prompt word longer than three characters, after punctuation
/// and a trailing s are trimmed. IndexKnowledge fills those chunks by replacing the tenant's whole
/// list with one line per record, leaving out encrypted settings.
/// </summary>
public static class SystemEndpoints
{
    public static void MapSystemEndpoints(this WebApplication app)
    {
        foreach (var prefix in new[] { "api/settings", "api/identity/settings" })
        {
            var settings = app.MapGroup(prefix).RequireAuthorization(Policies.Admin);
            settings.MapGet("", ListSettings);
            settings.MapGet("category/{category}", (string category, ClaimsPrincipal user, Store store) =>
            {
                lock (store.Sync)
                    return store.EffectiveSettings(user.TenantId())
                        .Where(s => string.Equals(s.Category, category, StringComparison.OrdinalIgnoreCase)).ToList();
            });
            settings.MapPost("batch", (List<SystemSetting> body, HttpContext http, Store store) =>
            {
                if (body.Any(s => string.IsNullOrWhiteSpace(s.Key)))
                    return Results.Text("Every setting needs a key.", statusCode: 400);
                foreach (var setting in body) store.SaveSetting(http, setting);
                return Results.Text("Settings saved.");
            });
        }

        var audit = app.MapGroup("api/audit-logs").RequireAuthorization(Policies.Admin);
        audit.MapGet("", AuditPage);
        audit.MapGet("{id:guid}", (Guid id, ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
                return store.AuditLogs.FirstOrDefault(a => a.Id == id && a.TenantId == user.TenantId()) is { } log
                    ? Results.Ok(log) : Results.Text("Audit entry not found.", statusCode: 404);
        });

        var ai = app.MapGroup("api/ai");
        ai.MapPost("process", Process);
        ai.MapGet("index-status", (ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync) return new { totalChunks = store.AiKnowledge.GetValueOrDefault(user.TenantId())?.Count ?? 0 };
        });
        ai.MapPost("index-codebase", IndexKnowledge).RequireAuthorization(Policies.Admin);
    }

    /// <summary>Rows the caller's tenant sees (its own and the global ones), optionally of one key, for ISettingsRepository.</summary>
    private static List<SystemSettingDto> ListSettings(string? key, ClaimsPrincipal user, Store store)
    {
        var tenantId = user.TenantId();
        lock (store.Sync)
            return store.Settings
                .Where(s => (s.TenantId == tenantId || s.TenantId == Guid.Empty) && (key is null || s.Key == key))
                .Select(s => new SystemSettingDto
                {
                    Key = s.Key, Value = s.Value, Category = s.Category, IsEncrypted = s.IsEncrypted, TenantId = s.TenantId,
                    TenantName = store.FindTenant(s.TenantId)?.Name,
                })
                .ToList();
    }

    private static PagedResult<AuditLogDetailDto> AuditPage(int? page, int? pageSize, string? searchTerm, DateTime? startDate,
        DateTime? endDate, ClaimsPrincipal user, Store store)
    {
        var tenantId = user.TenantId();
        var size = Math.Clamp(pageSize ?? 50, 1, 500);
        var skip = (Math.Max(page ?? 1, 1) - 1) * size;
        var term = searchTerm?.Trim();
        lock (store.Sync)
        {
            var tenantName = store.FindTenant(tenantId)?.Name;
            var logs = store.AuditLogs
                .Where(a => a.TenantId == tenantId)
                .Where(a => startDate is null || a.Timestamp >= startDate.Value.ToUniversalTime())
                .Where(a => endDate is null || a.Timestamp <= endDate.Value.ToUniversalTime())
                .Where(a => string.IsNullOrEmpty(term) || new[] { a.UserName, a.Action, a.EntityName, a.EntityId, a.Description, a.IpAddress }
                    .Any(f => f?.Contains(term, StringComparison.OrdinalIgnoreCase) == true))
                .OrderByDescending(a => a.Timestamp)
                .ToList();
            return new PagedResult<AuditLogDetailDto>
            {
                TotalCount = logs.Count,
                Items = logs.Skip(skip).Take(size).Select(a => new AuditLogDetailDto
                {
                    Id = a.Id, TenantId = a.TenantId, TenantName = tenantName, Timestamp = a.Timestamp, UserId = a.UserId,
                    UserName = a.UserName, Action = a.Action, EntityName = a.EntityName, EntityId = a.EntityId,
                    OldValues = a.OldValues, NewValues = a.NewValues, IpAddress = a.IpAddress, UserAgent = a.UserAgent,
                    Description = a.Description,
                }).ToList(),
            };
        }
    }

    /// <summary>
    /// Provider, base URL, model and key come from the request when given (AiSettings tests unsaved values), else
    /// from the tenant's `Ai:*` settings; Model "custom" or empty means the default model.
    /// </summary>
    internal static IResult Process(AiPromptRequest request, ClaimsPrincipal user, Store store)
    {
        if (string.IsNullOrWhiteSpace(request.Prompt))
            return Results.Text("Prompt is required.", statusCode: 400);

        var tenantId = user.TenantId();
        lock (store.Sync)
        {
            string Pick(string? given, string key, string fallback) =>
                !string.IsNullOrWhiteSpace(given) ? given.Trim() : store.GetSetting(tenantId, key) is { Length: > 0 } v ? v : fallback;
            var provider = Pick(request.Provider, "Ai:Provider", "Ollama");
            var baseUrl = Pick(request.BaseUrl, "Ai:BaseUrl", "http://10.47.0.2:11434");
            var model = Pick(request.Model == "custom" ? null : request.Model, "Ai:DefaultModel", "llama3.2");
            if (provider == "OpenAI-Compatible" && string.IsNullOrWhiteSpace(Pick(request.ApiKey, "Ai:ApiKey", "")))
                return Results.Text("The OpenAI-compatible provider needs an API key.", statusCode: 400);

            var prompt = request.Prompt.Trim();
            var lines = new List<string>
            {
                $"(FendaVio AI stand-in: {provider} model \"{model}\" at {baseUrl} was not contacted.)",
                $"You asked: {prompt}",
            };
            if (Uri.TryCreate(request.ContextUrl, UriKind.Absolute, out var page))
                lines.Add($"Current page: {page.AbsolutePath}");
            if (request.ChatHistory is { Count: > 0 } history)
                lines.Add($"Earlier messages in this conversation: {history.Count}.");
            if (request.Files is { Count: > 0 } files)
                lines.Add("Attached files: " + string.Join(", ", files.Select(f => f.FileName)));

            var words = prompt.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => w.Trim('?', '.', ',', '!').TrimEnd('s')).Where(w => w.Length > 3).ToList();
            var matches = (store.AiKnowledge.GetValueOrDefault(tenantId) ?? new())
                .Where(t => words.Any(w => t.Contains(w, StringComparison.OrdinalIgnoreCase))).Take(3).ToList();
            if (matches.Count > 0)
                lines.Add("From the knowledge base:\n" + string.Join("\n", matches.Select(m => "- " + m)));
            return Results.Ok(new AiPromptResponse { Response = string.Join("\n", lines) });
        }
    }

    /// <summary>Rebuilds the tenant's knowledge base from its records (one chunk per record).</summary>
    private static IResult IndexKnowledge(ClaimsPrincipal user, Store store)
    {
        var tenantId = user.TenantId();
        lock (store.Sync)
        {
            var chunks = new List<string>();
            chunks.AddRange(store.Users.Where(u => u.TenantId == tenantId).Select(u => $"User {u.FullName} <{u.Email}>, roles: {string.Join(", ", u.Roles)}"));
            chunks.AddRange(store.Applications.Where(a => a.TenantId == tenantId).Select(a => $"Application \"{a.Name}\": {a.Description} ({a.Url})"));
            chunks.AddRange(store.Instances.Where(i => i.TenantId == tenantId).Select(i => $"Workflow \"{i.DefinitionName}\" started by {i.InitiatorEmail}: {i.Status}, step {i.CurrentStep}"));
            chunks.AddRange(store.Tasks.Where(t => t.TenantId == tenantId).Select(t => $"Task \"{t.Description}\" for {t.AssignedTo}: {t.Status}"));
            chunks.AddRange(store.EffectiveSettings(tenantId).Where(s => !s.IsEncrypted).Select(s => $"Setting {s.Key} = {s.Value}"));
            store.AiKnowledge[tenantId] = chunks;
            return Results.Text($"Indexed {chunks.Count} chunks.");
        }
    }
}
