/*
 * Part of WorkflowPropertiesPanel. It adds a localizer, dialog options for the form designer, and
 * the response shape returned when a script is validated.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using FendaVio.Shared;
using FendaVio.Shared.Models;
using System.Net.Http.Json;
using FendaVio.Shared.Resources;
using Microsoft.Extensions.Localization;

namespace FendaVio.UI.Components.Workflow;

public partial class WorkflowPropertiesPanel : ComponentBase
{
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
    
    /// <summary>
    /// Options for the form designer dialog: extra-large, full width, with a close button.
    /// </summary>
    private MudBlazor.DialogOptions FormDesignerOptions = new() { MaxWidth = MudBlazor.MaxWidth.ExtraLarge, FullWidth = true, CloseButton = true };
    
    // Data Source Support

    public class ValidateScriptResponse
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
    }
}
