// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// Integrations: /api/datasources (+ execute/{id}), /api/apitokens (the caller's own tokens), api/webhooks
// (+ events, test/{id}). Everything is scoped to the caller's tenant.
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using FendaVio.Shared.Models;
using Microsoft.AspNetCore.Mvc;

namespace FendaVio.Api;

public static class IntegrationEndpoints
{
    private sealed record CreateApiTokenRequest(string? Name, DateTime? ExpiresAt);
    private sealed record CreateWebhookRequest(string? Name, string? Url, List<string>? Events);

    public static void MapIntegrationEndpoints(this IEndpointRouteBuilder app)
    {
        var sources = app.MapGroup("api/datasources");
        sources.MapGet("", ListDataSources);
        sources.MapPost("", SaveDataSource).RequireAuthorization(Policies.Admin);
        sources.MapDelete("{id}", DeleteDataSource).RequireAuthorization(Policies.Admin);
        sources.MapPost("execute/{id}", ExecuteDataSource);

        var tokens = app.MapGroup("api/apitokens");
        tokens.MapGet("", ListApiTokens);
        tokens.MapPost("", CreateApiToken);
        tokens.MapDelete("{id:guid}", RevokeApiToken);

        var webhooks = app.MapGroup("api/webhooks").RequireAuthorization(Policies.Admin);
        webhooks.MapGet("", ListWebhooks);
        webhooks.MapGet("events", () => Store.WebhookEvents);
        webhooks.MapPost("", CreateWebhook);
        webhooks.MapDelete("{id:guid}", DeleteWebhook);
        webhooks.MapPost("test/{id:guid}", TestWebhook);
    }

    private static List<DataSourceDefinition> ListDataSources(ClaimsPrincipal user, Store store)
    {
        lock (store.Sync)
            return store.DataSources.Where(d => d.TenantId == user.TenantId()).Select(d => d.Definition).OrderBy(d => d.Name).ToList();
    }

    /// <summary>Creates or replaces the source with the body's id (the page makes the id of a new one).</summary>
    private static IResult SaveDataSource(DataSourceDefinition source, ClaimsPrincipal user, Store store)
    {
        if (string.IsNullOrWhiteSpace(source.Name))
            return Results.Text("Name is required.", statusCode: 400);
        if (string.IsNullOrWhiteSpace(source.Id)) source.Id = Guid.NewGuid().ToString();
        var tenantId = user.TenantId();
        lock (store.Sync)
        {
            store.DataSources.RemoveAll(d => d.TenantId == tenantId && d.Definition.Id == source.Id);
            store.DataSources.Add(new DataSourceRecord { TenantId = tenantId, Definition = source });
        }
        return Results.Ok(source);
    }

    private static IResult DeleteDataSource(string id, ClaimsPrincipal user, Store store)
    {
        lock (store.Sync)
            return store.DataSources.RemoveAll(d => d.TenantId == user.TenantId() && d.Definition.Id == id) > 0
                ? Results.NoContent() : Results.Text("Data source not found.", statusCode: 404);
    }

    /// <summary>Body: the parameters by name. Answers the rows (a JSON array), or the failure as plain text.</summary>
    private static async Task<IResult> ExecuteDataSource(string id, [FromBody] Dictionary<string, JsonElement>? parameters, ClaimsPrincipal user, Store store)
    {
        DataSourceDefinition? source;
        lock (store.Sync)
            source = store.DataSources.FirstOrDefault(d => d.TenantId == user.TenantId() && d.Definition.Id == id)?.Definition;
        if (source is null)
            return Results.Text("Data source not found.", statusCode: 404);
        try
        {
            return Results.Text(await DataSourceExecutor.Execute(source, parameters ?? new()), "application/json");
        }
        catch (Exception ex)
        {
            return Results.Text($"{source.Name}: {ex.Message}", statusCode: 400);
        }
    }

    private static IResult ListApiTokens(ClaimsPrincipal user, Store store)
    {
        lock (store.Sync)
            return Results.Ok(store.ApiTokens
                .Where(t => t.TenantId == user.TenantId() && t.UserId == user.UserId())
                .OrderByDescending(t => t.CreatedAt)
                .Select(t => new { t.Id, t.Name, t.Prefix, t.CreatedAt, t.ExpiresAt, t.LastUsedAt })
                .ToList());
    }

    /// <summary>Answers the token itself this once; only its hash is kept.</summary>
    private static IResult CreateApiToken(CreateApiTokenRequest request, ClaimsPrincipal user, Store store)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
            return Results.Text("Name is required.", statusCode: 400);
        var token = ApiTokenRecord.TokenStart + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        var record = new ApiTokenRecord
        {
            TenantId = user.TenantId(), UserId = user.UserId(), Name = request.Name.Trim(), Prefix = token[..10],
            TokenHash = ApiTokenRecord.Hash(token), ExpiresAt = request.ExpiresAt?.ToUniversalTime(),
        };
        lock (store.Sync)
            store.ApiTokens.Add(record);
        return Results.Ok(new { record.Id, record.Name, record.Prefix, token, record.CreatedAt, record.ExpiresAt });
    }

    private static IResult RevokeApiToken(Guid id, ClaimsPrincipal user, Store store)
    {
        lock (store.Sync)
            return store.ApiTokens.RemoveAll(t => t.Id == id && t.TenantId == user.TenantId() && t.UserId == user.UserId()) > 0
                ? Results.NoContent() : Results.Text("Token not found.", statusCode: 404);
    }

    private static IResult ListWebhooks(ClaimsPrincipal user, Store store)
    {
        lock (store.Sync)
            return Results.Ok(store.Webhooks.Where(w => w.TenantId == user.TenantId())
                .Select(w => new { w.Id, w.Name, w.Url, w.Events, w.IsActive, w.CreatedBy }).ToList());
    }

    /// <summary>Answers the new webhook with its signing secret (this once).</summary>
    private static IResult CreateWebhook(CreateWebhookRequest request, ClaimsPrincipal user, Store store)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
            return Results.Text("Name is required.", statusCode: 400);
        if (!Uri.TryCreate(request.Url?.Trim(), UriKind.Absolute, out var url) || url.Scheme is not ("http" or "https"))
            return Results.Text("The URL must be an absolute http(s) address.", statusCode: 400);
        if (request.Events is not { Count: > 0 } || request.Events.Except(Store.WebhookEvents).Any())
            return Results.Text($"Choose one or more events of: {string.Join(", ", Store.WebhookEvents)}.", statusCode: 400);

        var webhook = new WebhookRecord
        {
            TenantId = user.TenantId(), Name = request.Name.Trim(), Url = url.ToString(), Events = request.Events.Distinct().ToList(),
            CreatedBy = user.Email(), Secret = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)),
        };
        lock (store.Sync)
            store.Webhooks.Add(webhook);
        return Results.Ok(new { webhook.Id, webhook.Name, webhook.Url, webhook.Events, webhook.IsActive, webhook.CreatedBy, webhook.Secret });
    }

    private static IResult DeleteWebhook(Guid id, ClaimsPrincipal user, Store store)
    {
        lock (store.Sync)
            return store.Webhooks.RemoveAll(w => w.Id == id && w.TenantId == user.TenantId()) > 0
                ? Results.NoContent() : Results.Text("Webhook not found.", statusCode: 404);
    }

    /// <summary>Sends a signed "webhook.test" event to the webhook; 200 when the receiver answered 2xx.</summary>
    private static async Task<IResult> TestWebhook(Guid id, ClaimsPrincipal user, Store store)
    {
        WebhookRecord? webhook;
        lock (store.Sync)
            webhook = store.Webhooks.FirstOrDefault(w => w.Id == id && w.TenantId == user.TenantId());
        if (webhook is null)
            return Results.Text("Webhook not found.", statusCode: 404);
        var status = await store.DeliverWebhook(webhook, "webhook.test", webhook.TenantId, new { webhookId = webhook.Id, webhook.Name, sentBy = user.Email() });
        return status is >= 200 and < 300
            ? Results.Text($"Delivered ({status}).")
            : Results.Text(status is null ? "The receiver could not be reached." : $"The receiver answered {status}.", statusCode: 502);
    }
}
