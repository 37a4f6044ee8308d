/*
 * Declares tenant management: listing, fetching, creating, updating and deleting tenants, plus
 * variants that create or update a tenant together with its admin user.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;

namespace FendaVio.Shared.Services
{
    public interface ITenantManagerService
    {
        Task<List<Tenant>> GetTenantsAsync();
        Task<Tenant> GetTenantAsync(Guid id);
        Task<Tenant> CreateTenantAsync(Tenant tenant);
        Task<Tenant> CreateTenantWithAdminAsync(CreateTenantWithAdminRequest request);
        /// <summary>
        /// Fetches the admin user of a given tenant as a UserDto.
        /// </summary>
        Task<UserDto> GetTenantAdminAsync(Guid tenantId);
        Task UpdateTenantWithAdminAsync(UpdateTenantWithAdminRequest request);
        Task UpdateTenantAsync(Tenant tenant);
        Task DeleteTenantAsync(Guid id);
    }
}
