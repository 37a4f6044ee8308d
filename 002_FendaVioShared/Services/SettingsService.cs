/*
 * Reads and writes key-value settings per tenant, with a distributed cache in front of a settings
 * repository. A read checks the cache first, then looks for the tenant's own row and falls back to
 * the global row with an empty tenant id, and caches what it finds with a 30-minute sliding
 * expiry. Writes update or create rows and save them, send audit records through an audit service
 * looked up in the service provider when one is registered, and remove the matching cache keys.
 * Cache and audit failures are logged, not thrown.
 */
using FendaVio.Shared.Interfaces;
using FendaVio.Shared.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using FendaVio.Shared.Dtos;

namespace FendaVio.Shared.Services;

public class SettingsService : ISettingsService
{
    private readonly ISettingsRepository _repository;
    private readonly ITenantService _tenantService;
    private readonly IDistributedCache _cache;
    private readonly ILogger<SettingsService> _logger;
    /// <summary>
    /// Used only to look up the optional audit service at call time, so this class works when none
    /// is registered.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Cache keys are prefix, tenant id, underscore, then key; a null tenant id leaves that part
    /// empty, e.g. "SystemSetting__Theme".
    /// </summary>
    private const string CacheKeyPrefix = "SystemSetting_";

    public SettingsService(
        ISettingsRepository repository,
        ITenantService tenantService,
        IDistributedCache cache,
        ILogger<SettingsService> logger,
        IServiceProvider serviceProvider)
    {
        _repository = repository;
        _tenantService = tenantService;
        _cache = cache;
        _logger = logger;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Returns the current tenant's value for key, else the global value, else null.
    /// </summary>
    public async Task<string?> GetSettingAsync(string key)
    {
        var currentTenantId = _tenantService.GetTenantId();
        var cacheKey = $"{CacheKeyPrefix}{currentTenantId}_{key}";

        // Try Cache
        string? cachedValue = null;
        // A cache read failure is treated as a miss, so lookups still reach the repository when
        // the cache is down.
        try 
        {
             cachedValue = await _cache.GetStringAsync(cacheKey);
        }
        catch(Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read from cache for key {Key}", cacheKey);
        }

        // An empty cached string counts as a miss, so an empty stored value is re-read from the
        // repository on every call.
        if (!string.IsNullOrEmpty(cachedValue))
        {
            return cachedValue;
        }

        // Get from DB
        var settings = await _repository.GetSettingsByKeyAsync(key);
        // A null current tenant becomes Guid.Empty here, so it matches only the global row.
        var setting = settings.FirstOrDefault(s => s.TenantId == (currentTenantId ?? Guid.Empty));
        
        if (setting == null)
        {
             setting = settings.FirstOrDefault(s => s.TenantId == Guid.Empty);
        }

        // Nothing is cached for a missing key, so each later call queries the repository again.
        if (setting == null) return null;

        var value = setting.Value;

        // Set Cache
        var options = new DistributedCacheEntryOptions().SetSlidingExpiration(TimeSpan.FromMinutes(30));
        // A failed cache write is only logged; the found value is still returned.
        try
        {
            await _cache.SetStringAsync(cacheKey, value, options);
        }
        catch(Exception ex)
        {
             _logger.LogWarning(ex, "Failed to write to cache for key {Key}", cacheKey);
        }

        return value;
    }

    /// <summary>
    /// Missing, empty or unparsable values all yield defaultValue instead of throwing.
    /// </summary>
    public async Task<T?> GetSettingAsync<T>(string key, T? defaultValue)
    {
        var val = await GetSettingAsync(key);
        if (string.IsNullOrEmpty(val))
        {
            return defaultValue;
        }
        
        try
        {
            // Unwraps Nullable so that, for example, int? is parsed as int.
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            // Enums parse by name or number (case-sensitive), Guids by Guid.Parse, everything else
            // by Convert.ChangeType with the current culture; e.g. "42" as int gives 42, while
            // "abc" throws and goes to the catch.
            return (T)(type.IsEnum ? Enum.Parse(type, val) : type == typeof(Guid) ? Guid.Parse(val) : Convert.ChangeType(val, type));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Setting {Key} could not be read as {Type}", key, typeof(T).Name);
            return defaultValue;
        }
    }

    /// <summary>
    /// Upserts one setting for tenantId, or for the current tenant when it is null, then saves,
    /// audits and removes its cache entry.
    /// </summary>
    public async Task UpdateSettingAsync(string key, string value, Guid? tenantId = null, string? category = null)
    {
        var targetTenantId = tenantId ?? _tenantService.GetTenantId();
        
        var setting = await _repository.GetSettingByKeyAndTenantAsync(key, targetTenantId);

        if (setting == null)
        {
            // New rows with both tenant ids null go under Guid.Empty, the global slot; without a
            // category, a key such as "Audit:Enabled" gets "Audit" and others get "General".
            setting = new SystemSetting 
            { 
                Key = key, 
                Value = value,
                TenantId = targetTenantId ?? Guid.Empty,
                Category = category ?? (key.Contains("Audit:") ? "Audit" : "General")
            };
            // Any key containing "Password" (case-sensitive) is flagged encrypted; nothing here
            // clears the flag.
            if (key.Contains("Password")) setting.IsEncrypted = true; 

            await _repository.AddSettingAsync(setting);
        }
        else
        {
            setting.Value = value;
            // An empty or null category keeps the existing one.
            if (!string.IsNullOrEmpty(category)) setting.Category = category;
             if (key.Contains("Password")) setting.IsEncrypted = true;
        }

        // Saving comes first, so if it throws, no audit record is written and the cache entry
        // stays.
        await _repository.SaveChangesAsync();

        // Log Audit
        var auditService = _serviceProvider.GetService<ILansavanAuditService>();
        if (auditService != null)
        {
            try 
            {
                // Password keys are audited with a masked value instead of the real one.
                await auditService.LogAsync("Update", "SystemSetting", key, description: $"Setting updated: {key}", newValues: key.Contains("Password") ? "******" : value); 
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error logging audit for key {Key}", key);
            }
        }

        try
        {
            // The key must match the one GetSettingAsync builds for the same tenant, or the old
            // value keeps being served from cache.
            await _cache.RemoveAsync($"{CacheKeyPrefix}{targetTenantId}_{key}");
        }
        catch(Exception ex)
        {
            _logger.LogWarning(ex, "Failed to remove cache for key {Key}", key);
        }
    }

    /// <summary>
    /// Yields one row per key, the current tenant's if present, else the global one; keys with
    /// neither are dropped. Results are not cached.
    /// </summary>
    public async Task<List<SystemSetting>> GetSettingsByCategoryAsync(string category)
    {
        var currentTenantId = _tenantService.GetTenantId();
        var settings = await _repository.GetSettingsByCategoryAsync(category);
        
        return settings
            .GroupBy(s => s.Key)
            .Select(g => g.FirstOrDefault(s => s.TenantId == (currentTenantId ?? Guid.Empty)) 
                         ?? g.FirstOrDefault(s => s.TenantId == Guid.Empty))
            .Where(s => s != null)
            .ToList();
    }

    /// <summary>
    /// Passes straight through to the repository with no tenant filtering or caching.
    /// </summary>
    public async Task<List<FendaVio.Shared.Dtos.SystemSettingDto>> GetAllSettingsAsync()
    {
        return await _repository.GetAllSettingsAsync();
    }

    /// <summary>
    /// Batch upsert for the current tenant: one lookup for all keys, per-key changes and cache
    /// removals, one save, then one batch audit call.
    /// </summary>
    public async Task UpdateSettingsAsync(List<SystemSetting> settings)
    {
        var targetTenantId = _tenantService.GetTenantId();
        var auditRequests = new List<AuditLogRequest>();

        // Fetch existing settings for these keys in one go
        var keys = settings.Select(s => s.Key).ToList();
        var existingSettings = await _repository.GetSettingsByKeysAndTenantAsync(keys, targetTenantId);

        foreach (var setting in settings)
        {
            var key = setting.Key;
            var value = setting.Value;
            var category = setting.Category;

            // A key absent from the returned dictionary leaves existingSetting null, so a new row
            // is created below.
            existingSettings.TryGetValue(key, out var existingSetting);

            if (existingSetting == null)
            {
                // Tenant and category defaults and the Password flag follow the same rules as
                // UpdateSettingAsync.
                existingSetting = new SystemSetting 
                { 
                    Key = key, 
                    Value = value,
                    TenantId = targetTenantId ?? Guid.Empty,
                    Category = category ?? (key.Contains("Audit:") ? "Audit" : "General")
                };
                if (key.Contains("Password")) existingSetting.IsEncrypted = true; 
                await _repository.AddSettingAsync(existingSetting);
            }
            else
            {
                existingSetting.Value = value;
                if (!string.IsNullOrEmpty(category)) existingSetting.Category = category;
                if (key.Contains("Password")) existingSetting.IsEncrypted = true;
            }

            // Audit entries are only collected here and sent together after saving.
            auditRequests.Add(new AuditLogRequest
            {
                Action = "Update",
                EntityName = "SystemSetting",
                EntityId = key,
                Description = $"Setting updated: {key}",
                NewValues = key.Contains("Password") ? "******" : value
            });

            // A per-key cache failure is logged and the loop moves on to the next key.
            try
            {
                await _cache.RemoveAsync($"{CacheKeyPrefix}{targetTenantId}_{key}");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to remove cache for key {Key}", key);
            }
        }

        // One save covers every row added or changed in the loop.
        await _repository.SaveChangesAsync();

        // Log Audit
        var auditService = _serviceProvider.GetService<ILansavanAuditService>();
        // Skipped when no audit service is registered or the input list was empty.
        if (auditService != null && auditRequests.Any())
        {
            try 
            {
                await auditService.LogBatchAsync(auditRequests);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error logging batch audit");
            }
        }
    }
}
