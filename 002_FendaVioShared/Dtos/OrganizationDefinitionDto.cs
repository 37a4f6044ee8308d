namespace FendaVio.Shared.Dtos;

/// <summary>A department, title or position of the organization (Type: "Department", "Title", "Position").</summary>
public class OrganizationDefinitionDto
{
    public int Id { get; set; }
    public string Type { get; set; } = string.Empty;
    public string? Name { get; set; }
    public int? ParentId { get; set; }
    public string? ParentName { get; set; }
    public string? ManagerId { get; set; }
}
