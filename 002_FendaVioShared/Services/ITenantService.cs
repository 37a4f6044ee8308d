/*
 * Declares getting and setting the current tenant id; the getter may return null.
 */
using System;

namespace FendaVio.Shared.Services
{
    public interface ITenantService
    {
        Guid? GetTenantId();
        void SetTenantId(Guid tenantId);
    }
}
