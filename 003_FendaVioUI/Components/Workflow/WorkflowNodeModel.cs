/*
 * Extends the diagram node with a free-form type string that is set at construction, with or
 * without an explicit id.
 */
using Blazor.Diagrams.Core.Geometry;
using Blazor.Diagrams.Core.Models;

namespace FendaVio.UI.Components.Workflow
{
    public class WorkflowNodeModel : NodeModel
    {
        public string? NodeType { get; set; }

        public WorkflowNodeModel(Point position, string nodeType) : base(position)
        {
            NodeType = nodeType;
        }

        /// <summary>
        /// Passes the caller's id to the base node, while the other constructor leaves the id to
        /// the base.
        /// </summary>
        public WorkflowNodeModel(string id, Point position, string nodeType) : base(id, position)
        {
            NodeType = nodeType;
        }
    }
}
