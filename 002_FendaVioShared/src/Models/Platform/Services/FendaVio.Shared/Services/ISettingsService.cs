using System.Collections.Generic;
using System.Threading.Tasks;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;

namespace FendaVio.Shared.Services
{
    public interface ISettingsService
    {
        Task<string> GetSettingAsync(string key);
        Task<T> GetSettingAsync<T>(string key, T defaultValue);
        Task UpdateSettingAsync(string key, string value, System.Guid? tenantId = null, string? category = null);
        Task UpdateSettingsAsync(List<SystemSetting> settings);
        Task<List<SystemSetting>> GetSettingsByCategoryAsync(string category);
        Task<List<SystemSettingDto>> GetAllSettingsAsync();
    }
}
