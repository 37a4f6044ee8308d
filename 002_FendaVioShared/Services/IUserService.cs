/*
 * Declares user lookups by id, email, department or position, listing departments as names or as
 * organization records, and user management through request objects for create, update and
 * password change, plus delete by id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using FendaVio.Shared.Dtos;

namespace FendaVio.Shared.Services
{
    public interface IUserService
    {
        Task<List<UserDto>> GetAllUsersAsync();
        /// <summary>
        /// Lookups by id or email return nullable results, so a missing user must be handled.
        /// </summary>
        Task<UserDto?> GetUserByIdAsync(string id);
        Task<UserDto?> GetUserByEmailAsync(string email);
        
        // Organization & Specific Lookups
        Task<List<string>> GetDepartmentsAsync();
        Task<List<OrganizationDto>> GetDepartmentDetailsAsync();
        Task<List<UserDto>> GetUsersByDepartmentAsync(string department);
        Task<List<UserDto>> GetUsersByPositionAsync(string position);
        
        // Management
        Task CreateUserAsync(RegisterRequest request);
        Task UpdateUserAsync(string id, UpdateUserRequest request);
        Task DeleteUserAsync(string id);
        Task ChangePasswordAsync(ChangePasswordRequest request);
    }
}
