/*
 * Declares paged, filtered audit log reading and a single log lookup.
 */
using System;
using System.Threading.Tasks;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;

namespace FendaVio.Shared.Services
{
    public interface IAuditReaderService
    {
        /// <summary>
        /// Every parameter is optional: page 1, 50 rows, no search term and no date bounds by
        /// default.
        /// </summary>
        Task<PagedResult<AuditLogDetailDto>> GetLogsAsync(
            int page = 1,
            int pageSize = 50,
            string? searchTerm = null,
            DateTime? startDate = null,
            DateTime? endDate = null);

        Task<AuditLog?> GetLogAsync(Guid id);
    }
}
