/*
 * Carries a role's id and name, both defaulting to empty strings.
 */
namespace FendaVio.Shared.Dtos;

public class RoleDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
