// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// The audit log: every create/update/delete the stand-in performs writes an entry here through WriteAudit,
// unless the tenant switched auditing of that entity off (setting `Audit:<Entity>` = "False").
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;
using FendaVio.Shared.Models;

namespace FendaVio.Api;

public sealed partial class Store
{
    private static readonly JsonSerializerOptions AuditJson = new(JsonSerializerDefaults.Web) { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public List<AuditLog> AuditLogs { get; } = new();

    /// <summary>AuditSettings' rule: a missing or unreadable `Audit:&lt;Entity&gt;` setting means audited.</summary>
    public bool IsAudited(Guid tenantId, string entityName) =>
        !bool.TryParse(GetSetting(tenantId, "Audit:" + entityName), out var on) || on;

    /// <summary>
    /// Writes one audit entry unless auditing of the entity is off for the tenant. Old/new values are stored as
    /// given when strings, else as indented JSON; null means "no value" (e.g. no old values on Create).
    /// </summary>
    public void WriteAudit(Guid tenantId, string entityName, string? entityId, string action, string? description,
        object? oldValues, object? newValues, ClaimsPrincipal? user, string? ipAddress)
    {
        lock (Sync)
        {
            if (!IsAudited(tenantId, entityName)) return;
            AuditLogs.Add(new AuditLog
            {
                TenantId = tenantId, UserId = user?.UserId().ToString(), UserName = user?.Email(),
                Action = action, EntityName = entityName, EntityId = entityId, Description = description,
                OldValues = ToJson(oldValues), NewValues = ToJson(newValues), IpAddress = ipAddress,
            });
        }
    }

    /// <summary>The same for a request: tenant, user and IP address come from the caller.</summary>
    public void WriteAudit(HttpContext http, string entityName, string? entityId, string action, string? description,
        object? oldValues = null, object? newValues = null) =>
        WriteAudit(http.User.TenantId(), entityName, entityId, action, description, oldValues, newValues,
            http.User, http.Connection.RemoteIpAddress?.ToString());

    private static string? ToJson(object? value) =>
        value is null or string ? (string?)value : JsonSerializer.Serialize(value, AuditJson);
}
