// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// System settings (one store behind api/settings and api/identity/settings) and the AI assistant's knowledge base.
using FendaVio.Shared.Models;

namespace FendaVio.Api;

public sealed partial class Store
{
    /// <summary>Rows with TenantId empty are global: a tenant sees them for keys it has not set itself.</summary>
    public List<SystemSetting> Settings { get; } = new();

    /// <summary>Per tenant: the texts the assistant was last indexed over (api/ai/index-codebase).</summary>
    public Dictionary<Guid, List<string>> AiKnowledge { get; } = new();

    /// <summary>The tenant's own settings plus the global ones for keys the tenant lacks (SettingsService's fallback).</summary>
    public List<SystemSetting> EffectiveSettings(Guid tenantId) =>
        Settings.Where(s => s.TenantId == tenantId || s.TenantId == Guid.Empty)
            .GroupBy(s => s.Key)
            .Select(g => g.FirstOrDefault(s => s.TenantId == tenantId) ?? g.First())
            .ToList();

    public string? GetSetting(Guid tenantId, string key) =>
        EffectiveSettings(tenantId).FirstOrDefault(s => s.Key == key)?.Value;

    /// <summary>
    /// Creates or updates the tenant's row for the key, with SettingsService's defaults (category Audit for
    /// `Audit:` keys, else General; keys holding "Password" are encrypted), and audits a change.
    /// </summary>
    public void SaveSetting(HttpContext http, SystemSetting incoming)
    {
        var tenantId = http.User.TenantId();
        lock (Sync)
        {
            var row = Settings.FirstOrDefault(s => s.TenantId == tenantId && s.Key == incoming.Key);
            var old = row?.Value;
            if (row is null)
                Settings.Add(row = new SystemSetting { Key = incoming.Key, TenantId = tenantId, Category = incoming.Key.Contains("Audit:") ? "Audit" : "General" });
            row.Value = incoming.Value ?? string.Empty;
            if (!string.IsNullOrEmpty(incoming.Category)) row.Category = incoming.Category;
            row.IsEncrypted = row.IsEncrypted || incoming.IsEncrypted || incoming.Key.Contains("Password");
            if (old == row.Value) return;
            string? Shown(string? value) => value is null ? null : row.IsEncrypted ? "******" : value;
            WriteAudit(http, "SystemSetting", row.Key, old is null ? "Create" : "Update", $"Setting updated: {row.Key}", Shown(old), Shown(row.Value));
        }
    }
}
