namespace FendaVio.Shared.Models;

/// <summary>The permission catalogue; each permission reads "Permissions.&lt;Group&gt;.&lt;Action&gt;".</summary>
public static class Permissions
{
    public static List<string> GetAllPermissions() => new()
    {
        "Permissions.Workflows.Create",
        "Permissions.Workflows.Edit",
        "Permissions.Workflows.Delete",
    };
}
