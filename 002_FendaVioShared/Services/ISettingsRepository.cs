/*
 * Declares reading system settings by key, category, or key plus optional tenant, and adding
 * settings, with saving as a separate SaveChangesAsync step.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;

namespace FendaVio.Shared.Services
{
    public interface ISettingsRepository
    {
        Task<List<SystemSetting>> GetSettingsByKeyAsync(string key);
        /// <summary>
        /// The tenant id is nullable, so a lookup can ask for a setting with no tenant.
        /// </summary>
        Task<SystemSetting?> GetSettingByKeyAndTenantAsync(string key, Guid? tenantId);
        Task<List<SystemSetting>> GetSettingsByCategoryAsync(string category);
        Task<List<SystemSettingDto>> GetAllSettingsAsync();
        
        // Write operations
        Task<Dictionary<string, SystemSetting>> GetSettingsByKeysAndTenantAsync(List<string> keys, Guid? tenantId);
        /// <summary>
        /// Adding and saving are separate calls here, so a caller can add several settings before
        /// calling SaveChangesAsync.
        /// </summary>
        Task AddSettingAsync(SystemSetting setting);
        Task SaveChangesAsync();
    }
}
