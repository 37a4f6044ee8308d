/*
 * Extends the setting model with a nullable tenant name and adds nothing else.
 */
using FendaVio.Shared.Models;

namespace FendaVio.Shared.Dtos
{
    public class SystemSettingDto : SystemSetting
    {
        public string? TenantName { get; set; }
    }
}
