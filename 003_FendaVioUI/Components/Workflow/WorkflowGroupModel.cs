/*
 * Defines a diagram group built from child nodes with a padding, exposing a title with a fallback
 * and a hex display color.
 */
using System.Collections.Generic;
using Blazor.Diagrams.Core.Geometry;
using Blazor.Diagrams.Core.Models;

namespace FendaVio.UI.Components.Workflow
{
    public class WorkflowGroupModel : GroupModel
    {
        public string GroupTitle
        {
            // An empty or null Title reads back as "Grup", but the setter stores the value
            // unchanged, so Title itself can stay empty.
            get => !string.IsNullOrEmpty(Title) ? Title : "Grup";
            set => Title = value;
        }

        public string GroupColor { get; set; } = "#6366f1";

        public WorkflowGroupModel(IEnumerable<NodeModel> children, byte padding = 30)
            : base(children, padding, true) { }
    }
}
