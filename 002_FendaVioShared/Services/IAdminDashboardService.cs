/*
 * Declares one asynchronous call that returns dashboard statistics.
 */
using System.Threading.Tasks;
using FendaVio.Shared.Models;

namespace FendaVio.Shared.Services
{
    public interface IAdminDashboardService
    {
        Task<DashboardStats> GetStatsAsync();
    }
}
