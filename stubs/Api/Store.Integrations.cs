// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// Integrations: data sources, personal API tokens and webhook subscriptions, and the delivery of webhook events.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FendaVio.Shared.Models;

namespace FendaVio.Api;

public sealed partial class Store
{
    /// <summary>The events a webhook can subscribe to ("*" is every event); the engine raises them.</summary>
    public static readonly string[] WebhookEvents = ["*", "workflow.started", "task.completed", "workflow.completed", "workflow.rejected"];

    private static readonly HttpClient WebhookHttp = new() { Timeout = TimeSpan.FromSeconds(15) };

    public List<DataSourceRecord> DataSources { get; } = new();
    public List<ApiTokenRecord> ApiTokens { get; } = new();
    public List<WebhookRecord> Webhooks { get; } = new();

    /// <summary>
    /// Delivers an event to every active webhook of the tenant that subscribed to it (or to "*"): POSTs
    /// <c>{event, timestamp, tenantId, data}</c> signed in <c>X-FendaVio-Signature: sha256=&lt;hex HMAC of the body&gt;</c>.
    /// Safe to call inside <c>lock (Sync)</c>: the payload is serialized at once (a snapshot of it), the POSTs go on in
    /// the background; the task ends when every delivery has been answered (a failed one is not retried, never throws).
    /// </summary>
    public Task RaiseWebhookEvent(Guid tenantId, string eventName, object? data)
    {
        List<WebhookRecord> targets;
        lock (Sync)
            targets = Webhooks.Where(w => w.TenantId == tenantId && w.IsActive && (w.Events.Contains("*") || w.Events.Contains(eventName))).ToList();
        return Task.WhenAll(targets.Select(w => DeliverWebhook(w, eventName, tenantId, data)));
    }

    /// <summary>POSTs one signed event to one webhook; answers the receiver's status, or null when it could not be reached.</summary>
    public async Task<int?> DeliverWebhook(WebhookRecord webhook, string eventName, Guid tenantId, object? data)
    {
        var body = JsonSerializer.Serialize(new { @event = eventName, timestamp = DateTime.UtcNow, tenantId, data }, JsonSerializerOptions.Web);
        using var request = new HttpRequestMessage(HttpMethod.Post, webhook.Url) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        request.Headers.Add("X-FendaVio-Event", eventName);
        request.Headers.Add("X-FendaVio-Signature", "sha256=" + Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(webhook.Secret), Encoding.UTF8.GetBytes(body))));
        try
        {
            using var response = await WebhookHttp.SendAsync(request);
            return (int)response.StatusCode;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The stored token matching a presented API token (tokens are kept only as SHA-256 hashes).</summary>
    public ApiTokenRecord? FindApiToken(string token)
    {
        var hash = ApiTokenRecord.Hash(token);
        return ApiTokens.FirstOrDefault(t => t.TokenHash == hash);
    }
}

public sealed class DataSourceRecord
{
    public Guid TenantId { get; set; }
    public DataSourceDefinition Definition { get; set; } = new();
}

public sealed class ApiTokenRecord
{
    /// <summary>Every API token starts with this, which tells it apart from a sign-in JWT.</summary>
    public const string TokenStart = "fvt_";

    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid UserId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Prefix { get; set; } = string.Empty;
    public string TokenHash { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ExpiresAt { get; set; }
    public DateTime? LastUsedAt { get; set; }

    public static string Hash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
}

public sealed class WebhookRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public List<string> Events { get; set; } = new();
    public bool IsActive { get; set; } = true;
    public string CreatedBy { get; set; } = string.Empty;
    /// <summary>The HMAC key of the signatures; answered once when the webhook is created.</summary>
    public string Secret { get; set; } = string.Empty;
}
