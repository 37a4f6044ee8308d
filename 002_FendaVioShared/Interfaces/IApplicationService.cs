/*
 * Declares asynchronous operations for application definitions: create, read, update and delete by
 * Guid id, reading and saving the permissions of one application, and building a user's menu from
 * a user id plus role names.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FendaVio.Shared.Models;

namespace FendaVio.Shared.Interfaces
{
    public interface IApplicationService
    {
        // CRUD
        Task<List<ApplicationDefinition>> GetAllApplicationsAsync();
        /// <summary>
        /// The nullable result means a caller must handle getting no definition back.
        /// </summary>
        Task<ApplicationDefinition?> GetApplicationByIdAsync(Guid id);
        Task<ApplicationDefinition> CreateApplicationAsync(ApplicationDefinition app);
        Task<ApplicationDefinition> UpdateApplicationAsync(ApplicationDefinition app);
        Task DeleteApplicationAsync(Guid id);

        // Permissions
        Task<List<ApplicationPermission>> GetPermissionsByApplicationAsync(Guid applicationId);
        /// <summary>
        /// Takes the whole permission list for one application in a single call.
        /// </summary>
        Task SavePermissionsAsync(Guid applicationId, List<ApplicationPermission> permissions);

        // Menu / Runtime
        Task<List<ApplicationDefinition>> GetUserMenuAsync(string userId, List<string> roleNames);
    }
}
