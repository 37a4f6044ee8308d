/*
 * Contract for key-value settings: string and typed lookups, the typed one with a fallback
 * default, single and batch updates, a per-category listing and a full listing as DTOs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FendaVio.Shared.Models;
using FendaVio.Shared.Dtos;

namespace FendaVio.Shared.Services;

public interface ISettingsService
{
    Task<string?> GetSettingAsync(string key);
    Task<T?> GetSettingAsync<T>(string key, T? defaultValue);
    Task UpdateSettingAsync(string key, string value, Guid? tenantId = null, string? category = null);
    Task<List<SystemSetting>> GetSettingsByCategoryAsync(string category);
    Task<List<SystemSettingDto>> GetAllSettingsAsync();
    Task UpdateSettingsAsync(List<SystemSetting> settings);
}
