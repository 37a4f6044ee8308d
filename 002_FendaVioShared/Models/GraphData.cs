using System.Collections.Generic;

namespace FendaVio.Shared.Models;

public class GraphData
{
    public List<NodeData> Nodes { get; set; } = new();
    public List<LinkData> Links { get; set; } = new();
    public List<GroupData> Groups { get; set; } = new();
    public List<VariableDefinition>? Variables { get; set; }
    public List<FormField> FormFields { get; set; } = new(); // Define a shared field pool
}
