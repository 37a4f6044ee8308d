using System.Net.Http.Json;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;
using FendaVio.Shared.Services;

namespace FendaVio.App.Services;

/// <summary>
/// ISettingsRepository over the identity API's settings endpoints, for the shared SettingsService. The API answers
/// the caller's tenant's rows and the global ones; SaveChangesAsync posts the rows added or handed out for writing
/// (the service changes them in place) and the API stores them under the caller's tenant.
/// </summary>
public class SettingsRepository : ISettingsRepository
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly List<SystemSetting> _pending = new();

    public SettingsRepository(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    private HttpClient Http => _httpClientFactory.CreateClient("identity");

    public async Task<List<SystemSetting>> GetSettingsByKeyAsync(string key) =>
        (await GetAllSettingsAsync(key)).Cast<SystemSetting>().ToList();

    public async Task<SystemSetting?> GetSettingByKeyAndTenantAsync(string key, Guid? tenantId) =>
        Track((await GetSettingsByKeyAsync(key)).FirstOrDefault(s => s.TenantId == (tenantId ?? Guid.Empty)));

    public async Task<List<SystemSetting>> GetSettingsByCategoryAsync(string category) =>
        await Http.GetFromJsonAsync<List<SystemSetting>>($"api/identity/settings/category/{Uri.EscapeDataString(category)}") ?? new();

    public Task<List<SystemSettingDto>> GetAllSettingsAsync() => GetAllSettingsAsync(null);

    public async Task<Dictionary<string, SystemSetting>> GetSettingsByKeysAndTenantAsync(List<string> keys, Guid? tenantId) =>
        (await GetAllSettingsAsync())
            .Where(s => keys.Contains(s.Key) && s.TenantId == (tenantId ?? Guid.Empty))
            .ToDictionary(s => s.Key, s => Track(s)!);

    public Task AddSettingAsync(SystemSetting setting)
    {
        Track(setting);
        return Task.CompletedTask;
    }

    public async Task SaveChangesAsync()
    {
        if (_pending.Count == 0) return;
        var response = await Http.PostAsJsonAsync("api/identity/settings/batch", _pending);
        response.EnsureSuccessStatusCode();
        _pending.Clear();
    }

    private async Task<List<SystemSettingDto>> GetAllSettingsAsync(string? key) =>
        await Http.GetFromJsonAsync<List<SystemSettingDto>>(key is null ? "api/identity/settings" : $"api/identity/settings?key={Uri.EscapeDataString(key)}") ?? new();

    private SystemSetting? Track(SystemSetting? setting)
    {
        if (setting is not null && !_pending.Contains(setting)) _pending.Add(setting);
        return setting;
    }
}
