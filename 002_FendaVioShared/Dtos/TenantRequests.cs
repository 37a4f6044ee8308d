/*
 * Declares two request classes with no members, so each serializes as an empty JSON object.
 */
namespace FendaVio.Shared.Dtos;

public class CreateTenantWithAdminRequest
{
}

public class UpdateTenantWithAdminRequest
{
}
