/*
 * Hosts a Blazor.Diagrams workflow editor that fills its parent and shows a 30-pixel grid and a
 * selection box. OnInitialized creates the diagram, registers the custom node and group widgets,
 * sets options and a link factory, and can lock deletion. BuildRenderTree then cascades that
 * diagram to the canvas, so initialization must finish before the first render. The built-in zoom
 * is turned off, so a parent drives zoom through the public helper methods.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Blazor.Diagrams;
using Blazor.Diagrams.Components.Widgets;
using Blazor.Diagrams.Components;
using Blazor.Diagrams.Core;
using Blazor.Diagrams.Core.Controls.Default;
using Blazor.Diagrams.Core.Models;
using Blazor.Diagrams.Core.Behaviors;
using System.Linq;
using FendaVio.Shared;
using Blazor.Diagrams.Core.Anchors;
using System.Net.Http.Json;
using MudBlazor;
using FendaVio.Shared.Resources;
using Microsoft.Extensions.Localization;

namespace FendaVio.UI.Components.Workflow;

[Authorize]
public class WorkflowDesigner : ComponentBase
{
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
    public BlazorDiagram Diagram { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "blazor-diagram-container");
        builder.AddAttribute(2, "style", "width: 100%; height: 100%; min-height: 400px; border: 1px solid var(--mud-palette-lines-inputs); border-radius: 8px; overflow: hidden; display: flex; flex-direction: column; flex-grow: 1;");
        // The cascaded value is how DiagramCanvas and its widgets reach the diagram, so Diagram
        // must already be set, which OnInitialized does before the first render.
        builder.OpenComponent<CascadingValue<BlazorDiagram>>(3);
        builder.AddComponentParameter(4, "Value", Diagram);
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderCanvas);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderCanvas(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "flex-grow: 1; width: 100%; height: 100%; position: relative;");
        builder.OpenComponent<DiagramCanvas>(2);
        builder.AddComponentParameter(3, "Widgets", (RenderFragment)(widgets =>
        {
            widgets.OpenComponent<GridWidget>(0);
            // Matches Options.GridSize so the drawn grid lines up with the grid spacing the
            // diagram uses.
            widgets.AddComponentParameter(1, "Size", 30d);
            widgets.CloseComponent();
            widgets.OpenComponent<SelectionBoxWidget>(2);
            widgets.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        
        Diagram = new BlazorDiagram(); // Varsayılan options
        
        // Custom nodes
        Diagram.RegisterComponent<WorkflowNodeModel, WorkflowNodeWidget>();
        Diagram.RegisterComponent<WorkflowGroupModel, WorkflowGroupWidget>();

        Diagram.Options.GridSize = 30;
        Diagram.Options.AllowMultiSelection = true;
        Diagram.Options.Zoom.Enabled = false;
        Diagram.Options.Zoom.Minimum = 0.2;
        Diagram.Options.Zoom.Maximum = 3;

        Diagram.Options.Links.DefaultRouter = new Blazor.Diagrams.Core.Routers.NormalRouter();
        Diagram.Options.Links.DefaultPathGenerator = new Blazor.Diagrams.Core.PathGenerators.SmoothPathGenerator(125);

        Diagram.Options.Links.EnableSnapping = true;

        // Define link creation logic
        Diagram.Options.Links.Factory = (diagram, source, targetAnchor) =>
        {
            // ReadOnly is read on every call, so a later change to the parameter still affects new
            // links. Returning null means no link is created.
            if (ReadOnly) return null;
            
            if (source is PortModel sourcePort)
            {
                LinkModel link;
                // The pattern needs a non-null Port, so the link joins two ports. Otherwise it
                // ends at the bare target anchor.
                if (targetAnchor is SinglePortAnchor {Port: {}} targetPortAnchor)
                {
                    link = new LinkModel(sourcePort, targetPortAnchor.Port);
                }
                else
                {
                    link = new LinkModel(new SinglePortAnchor(sourcePort), targetAnchor);
                }

                // Links from either branch get an arrow at the target end, showing flow direction.
                link.TargetMarker = LinkMarker.Arrow;
                return link;
            }

            return null;
        };

        // Read only once here, so changing ReadOnly later neither adds nor removes these deletion
        // blocks or the selection limit.
        if (ReadOnly)
        {
            Diagram.Options.AllowMultiSelection = false;
            Diagram.Options.Constraints.ShouldDeleteNode = _ => new ValueTask<bool>(false);
            Diagram.Options.Constraints.ShouldDeleteLink = _ => new ValueTask<bool>(false);
            Diagram.Options.Constraints.ShouldDeleteGroup = _ => new ValueTask<bool>(false);
        }
    }

    [Parameter]
    public bool ReadOnly { get; set; }

    public void ZoomIn()
    {
        // Multiplies by 1.2 and caps at the maximum: 1 becomes 1.2, while 2.9 would give 3.48 and
        // is clamped to 3.
        var newZoom = Math.Min(Diagram.Zoom * 1.2, Diagram.Options.Zoom.Maximum);
        Diagram.SetZoom(newZoom);
    }

    public void ZoomOut()
    {
        // Divides by 1.2 with a floor: 0.22 would give about 0.183 and is clamped to 0.2.
        var newZoom = Math.Max(Diagram.Zoom / 1.2, Diagram.Options.Zoom.Minimum);
        Diagram.SetZoom(newZoom);
    }

    public void FitToScreen()
    {
        // Resets zoom and pan to the origin instead of fitting to node bounds, then refreshes so
        // the view redraws.
        Diagram.SetZoom(1);
        Diagram.SetPan(0, 0);
        Diagram.Refresh();
    }
}
