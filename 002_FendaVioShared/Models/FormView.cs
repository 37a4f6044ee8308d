namespace FendaVio.Shared.Models;

/// <summary>A named view of a form: which fields a step shows and how (FormViewField.Permission).</summary>
public class FormView
{
    public string Id { get; set; } = System.Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public List<FormViewField> Fields { get; set; } = new();
}
