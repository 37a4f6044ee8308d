/*
 * Serializable description of a diagram. Nodes sit at X/Y positions, links join nodes by their
 * string Ids and can also name ports, and groups list member node Ids along with their own bounds.
 * The diagram also carries optional variable definitions and a shared pool of form fields.
 */
using System.Collections.Generic;

namespace FendaVio.Shared.Models;

public class GraphData
{
    public List<NodeData> Nodes { get; set; } = new();
    public List<LinkData> Links { get; set; } = new();
    public List<GroupData> Groups { get; set; } = new();
    /// <summary>
    /// Unlike the other lists, Variables has no initializer and can be null, so readers must check
    /// for null before enumerating it.
    /// </summary>
    public List<VariableDefinition>? Variables { get; set; }
    public List<FormField> FormFields { get; set; } = new(); // Define a shared field pool
}

public class NodeData
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public double X { get; set; }
    public double Y { get; set; }
    public string? Approver { get; set; }
    /// <summary>
    /// Values are typed as object, so each reader has to check the runtime type before using a
    /// value.
    /// </summary>
    public Dictionary<string, object>? Properties { get; set; }
    public string? PreScript { get; set; }
    public string? PostScript { get; set; }
    public List<PortData>? Ports { get; set; }
}

public class PortData
{
    public string Id { get; set; } = string.Empty;
    public string Alignment { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
}

public class LinkData
{
    /// <summary>
    /// Nodes are referenced only by their Id strings, so changing a node Id means updating the
    /// matching links.
    /// </summary>
    public string SourceId { get; set; } = string.Empty;
    public string TargetId { get; set; } = string.Empty;
    public string? SourcePortId { get; set; }
    public string? TargetPortId { get; set; }
    public string? Condition { get; set; }
    public string? Color { get; set; }
    public string? Label { get; set; }
}

public class GroupData
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Color { get; set; }
    /// <summary>
    /// Holds NodeData.Id values.
    /// </summary>
    public List<string> ChildNodeIds { get; set; } = new();
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}

public class VariableDefinition
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = "String";
    public bool IsRequired { get; set; }
}
