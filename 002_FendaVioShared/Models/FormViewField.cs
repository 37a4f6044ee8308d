namespace FendaVio.Shared.Models;

public class FormViewField
{
    public string FieldId { get; set; } = ""; // FormField.Id
    /// <summary>
    /// Any string is accepted; nothing restricts it to the three listed.
    /// </summary>
    public string Permission { get; set; } = "Editable"; // Editable, ReadOnly, Hidden
    public int Order { get; set; } = 0; // BPMN Element-specific sorting
}
