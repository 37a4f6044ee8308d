/*
 * Declares writing one audit entry, with optional description and old and new values, or a batch
 * of requests.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FendaVio.Shared.Services
{
    public interface ILansavanAuditService
    {
        Task LogAsync(string action, string entityName, string entityId, string? description = null, string? oldValues = null, string? newValues = null);
        Task LogBatchAsync(List<AuditLogRequest> logs);
    }
}
