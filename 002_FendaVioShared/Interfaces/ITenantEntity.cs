/*
 * Marks an entity that carries the Guid of the tenant it belongs to.
 */
using System;

namespace FendaVio.Shared.Interfaces
{
    public interface ITenantEntity
    {
        Guid TenantId { get; set; }
    }
}
