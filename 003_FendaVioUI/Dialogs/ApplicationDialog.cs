/*
 * Shows a MudBlazor dialog for creating or editing an ApplicationDefinition, with its markup built
 * by hand through RenderTreeBuilder. On initialization it gives a new application a default icon,
 * fetches workflow definitions over HTTP and keeps the latest active version of each, then gathers
 * the filled Material icon constants by reflection. Every form field writes straight into the
 * Application parameter, so edits change the object the caller passed in. MudForm's validity is
 * mirrored into `success`, which enables Save. Submit validates through the captured form
 * reference and closes with that same object, while Cancel closes with no result.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using FendaVio.Shared;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;
using FendaVio.Shared.Resources;

using AppResources = global::FendaVio.Shared.Resources;
using Microsoft.Extensions.Localization;
using System.Net.Http.Json;

namespace FendaVio.UI.Dialogs;

[Authorize]
public class ApplicationDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the dialog host. Cancel and Submit use it to close the dialog.
    /// </summary>
    [CascadingParameter]
        private MudBlazor.IMudDialogInstance MudDialog { get; set; } = null!;
    /// <summary>
    /// An empty Id means create mode. The title, the icon and the default icon choice all depend on
    /// it. All edits are made on this instance, and it is also the dialog result.
    /// </summary>
    [Parameter] public ApplicationDefinition Application { get; set; } = new();
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = null!;
    [Inject] private IHttpClientFactory ClientFactory { get; set; } = null!;
    
    /// <summary>
    /// Two-way bound to MudForm's IsValid. It starts false, so Save stays disabled until the form
    /// reports that it is valid.
    /// </summary>
    private bool success;
    private string[] errors = Array.Empty<string>();
    /// <summary>
    /// Set by the reference capture in BuildContent. It stays null until the form has rendered,
    /// which is why Submit checks it.
    /// </summary>
    private MudBlazor.MudForm? form;
    /// <summary>
    /// Holds the latest active version of each workflow as built by LoadWorkflows. It stays empty
    /// if the fetch fails.
    /// </summary>
    private List<FendaVio.Shared.Dtos.WorkflowDefinitionDto> Workflows = new();

    /// <summary>
    /// Icon strings in the order reflection returned them. It feeds the autocomplete search.
    /// </summary>
    private List<string> AllIcons { get; set; } = new();
    /// <summary>
    /// Maps each icon string value back to the name of its constant. This gives readable labels and
    /// lets the search match by name.
    /// </summary>
    private Dictionary<string, string> IconNames { get; set; } = new();

    /// <summary>
    /// Each fragment method numbers its own sequence from literals. Keeping them constant lets
    /// Blazor's diff match nodes between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "rounded-3xl overflow-hidden border border-outline-variant/10 shadow-2xl bg-surface-container-low dark:bg-[#121212]");
        // The method groups are re-invoked on every render, so the title, fields and buttons
        // reflect the current Application state.
        builder.AddAttribute(2, "TitleContent", (RenderFragment)BuildTitle);
        builder.AddAttribute(3, "DialogContent", (RenderFragment)BuildContent);
        builder.AddAttribute(4, "DialogActions", (RenderFragment)BuildActions);
        builder.CloseComponent();
    }

    private void BuildTitle(RenderTreeBuilder builder)
    {
        var isNew = Application.Id == Guid.Empty;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "px-6 py-5 border-b border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a] flex items-center justify-between");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex items-center gap-2.5");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "material-symbols-outlined text-primary text-[20px]");
        builder.AddContent(6, isNew ? "add_circle" : "edit_document");
        builder.CloseElement();
        builder.OpenElement(7, "h2");
        builder.AddAttribute(8, "class", "font-headline text-sm font-bold text-on-surface uppercase tracking-wider");
        builder.AddContent(9, isNew ? Loc["AppDialog_TitleAdd"].Value : Loc["AppDialog_TitleEdit"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "type", "button");
        // The header close button does the same thing as the footer Cancel button.
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(13, "class", "w-8 h-8 rounded-full hover:bg-surface-container-high dark:hover:bg-[#2c2c2c] flex items-center justify-center transition-all text-on-surface-variant hover:scale-105 active:scale-95");
        builder.AddMarkupContent(14, "<span class=\"material-symbols-outlined text-[18px]\">close</span>");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudForm>(0);
        builder.AddComponentParameter(1, "IsValid", success);
        // Form validity flows back into `success`, which drives the Save button's disabled
        // attribute.
        builder.AddComponentParameter(2, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => success = value));
        builder.AddComponentParameter(3, "Errors", errors);
        builder.AddComponentParameter(4, "ErrorsChanged", EventCallback.Factory.Create<string[]>(this, value => errors = value));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)BuildFormFields);
        // Captures the MudForm instance so Submit can call Validate on it.
        builder.AddComponentReferenceCapture(6, value => form = (MudForm)value);
        builder.CloseComponent();
    }

    private void BuildFormFields(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "p-6 space-y-4");

        // Application type
        builder.OpenComponent<MudSelect<ApplicationType>>(2);
        builder.AddComponentParameter(3, "Label", Loc["AppDialog_AppType"].Value);
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        builder.AddComponentParameter(5, "Margin", Margin.Dense);
        builder.AddComponentParameter(6, "Class", "text-on-surface");
        builder.AddComponentParameter(7, "Value", Application.Type);
        // Changing the type triggers a re-render. That adds or removes the workflow picker and the
        // open-in-new-window switch, but it leaves values already stored, such as
        // WorkflowDefinitionId, untouched.
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<ApplicationType>(this, value => Application.Type = value));
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(typeBuilder =>
        {
            typeBuilder.OpenComponent<MudSelectItem<ApplicationType>>(0);
            typeBuilder.AddComponentParameter(1, "Value", ApplicationType.External);
            typeBuilder.AddAttribute(2, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(0, Loc["AppDialog_TypeExt"].Value)));
            typeBuilder.CloseComponent();

            typeBuilder.OpenComponent<MudSelectItem<ApplicationType>>(3);
            typeBuilder.AddComponentParameter(4, "Value", ApplicationType.WorkflowLinked);
            typeBuilder.AddAttribute(5, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(0, Loc["AppDialog_TypeWf"].Value)));
            typeBuilder.CloseComponent();

            typeBuilder.OpenComponent<MudSelectItem<ApplicationType>>(6);
            typeBuilder.AddComponentParameter(7, "Value", ApplicationType.BuiltIn);
            typeBuilder.AddAttribute(8, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(0, Loc["AppDialog_TypeBuiltIn"].Value)));
            typeBuilder.CloseComponent();
        }));
        builder.CloseComponent();

        // Workflow selection
        if (Application.Type == ApplicationType.WorkflowLinked)
        {
            // This conditional block uses sequence numbers 10–17, and the next field starts at 20.
            // The ranges do not overlap whether or not the block is rendered.
            builder.OpenComponent<MudSelect<Guid?>>(10);
            builder.AddComponentParameter(11, "Label", Loc["AppDialog_SelectWf"].Value);
            builder.AddComponentParameter(12, "Value", Application.WorkflowDefinitionId);
            // It routes through OnWorkflowSelected instead of a plain setter, because picking a
            // workflow also overwrites name, URL and icon.
            builder.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, OnWorkflowSelected));
            builder.AddComponentParameter(14, "Variant", Variant.Outlined);
            builder.AddComponentParameter(15, "Margin", Margin.Dense);
            builder.AddComponentParameter(16, "Class", "text-on-surface");
            builder.AddAttribute(17, "ChildContent", (RenderFragment)(itemBuilder =>
            {
                // An empty Workflows list, for example after a failed fetch, renders a picker with
                // no options.
                foreach (var wf in Workflows)
                {
                    itemBuilder.OpenComponent<MudSelectItem<Guid?>>(0);
                    itemBuilder.AddComponentParameter(1, "Value", wf.Id);
                    itemBuilder.AddAttribute(2, "ChildContent", (RenderFragment)(textBuilder =>
                    {
                        // Produces labels such as "Invoices (v.3)" from the name and version.
                        textBuilder.AddContent(0, wf.Name);
                        textBuilder.AddContent(1, " (v.");
                        textBuilder.AddContent(2, wf.Version);
                        textBuilder.AddContent(3, ")");
                    }));
                    itemBuilder.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        // Name
        builder.OpenComponent<MudTextField<string>>(20);
        builder.AddComponentParameter(21, "Label", Loc["AppDialog_AppName"].Value);
        builder.AddComponentParameter(22, "Required", true);
        builder.AddComponentParameter(23, "RequiredError", Loc["AppDialog_NameReq"].ToString());
        builder.AddComponentParameter(24, "Variant", Variant.Outlined);
        builder.AddComponentParameter(25, "Margin", Margin.Dense);
        builder.AddComponentParameter(26, "Value", Application.Name);
        builder.AddComponentParameter(27, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Application.Name = value));
        builder.CloseComponent();

        // Description
        builder.OpenComponent<MudTextField<string>>(30);
        builder.AddComponentParameter(31, "Label", Loc["AppDialog_Desc"].Value);
        builder.AddComponentParameter(32, "Variant", Variant.Outlined);
        builder.AddComponentParameter(33, "Margin", Margin.Dense);
        builder.AddComponentParameter(34, "Lines", 2);
        builder.AddComponentParameter(35, "Value", Application.Description);
        builder.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Application.Description = value));
        builder.CloseComponent();

        // Url
        builder.OpenComponent<MudTextField<string>>(40);
        builder.AddComponentParameter(41, "Label", Loc["AppDialog_Url"].Value);
        builder.AddComponentParameter(42, "Required", true);
        builder.AddComponentParameter(43, "RequiredError", Loc["AppDialog_UrlReq"].ToString());
        builder.AddComponentParameter(44, "HelperText", Loc["AppDialog_UrlHelp"].ToString());
        builder.AddComponentParameter(45, "Variant", Variant.Outlined);
        builder.AddComponentParameter(46, "Margin", Margin.Dense);
        builder.AddComponentParameter(47, "Value", Application.Url);
        builder.AddComponentParameter(48, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Application.Url = value));
        builder.CloseComponent();

        // Icon
        builder.OpenComponent<MudAutocomplete<string>>(50);
        builder.AddComponentParameter(51, "Label", Loc["AppDialog_Icon"].Value);
        builder.AddComponentParameter(52, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<string>>>(SearchIcons));
        // The field's displayed text is the constant's name, or "Unknown" for a value that is not
        // in IconNames.
        builder.AddComponentParameter(53, "ToStringFunc", new Func<string, string>(iconValue => GetIconName(iconValue)));
        // Shows the currently chosen icon as the start adornment, so it updates as
        // Application.Icon changes.
        builder.AddComponentParameter(54, "AdornmentIcon", Application.Icon);
        builder.AddComponentParameter(55, "AdornmentColor", Color.Primary);
        // Clearing the text also clears the bound value, which then sets Application.Icon through
        // ValueChanged.
        builder.AddComponentParameter(56, "ResetValueOnEmptyText", true);
        builder.AddComponentParameter(57, "Variant", Variant.Outlined);
        builder.AddComponentParameter(58, "Margin", Margin.Dense);
        builder.AddComponentParameter(59, "Adornment", Adornment.Start);
        builder.AddComponentParameter(60, "Class", "text-on-surface");
        builder.AddComponentParameter(61, "Value", Application.Icon);
        builder.AddComponentParameter(62, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Application.Icon = value));
        // Each suggestion row shows the icon itself followed by its constant name, truncated with
        // an ellipsis if it is too long.
        builder.AddAttribute(63, "ItemTemplate", (RenderFragment<string>)(iconValue => itemBuilder =>
        {
            itemBuilder.OpenComponent<MudStack>(0);
            itemBuilder.AddComponentParameter(1, "Row", true);
            itemBuilder.AddComponentParameter(2, "AlignItems", AlignItems.Center);
            itemBuilder.AddAttribute(3, "ChildContent", (RenderFragment)(stackBuilder =>
            {
                stackBuilder.OpenComponent<MudIcon>(0);
                stackBuilder.AddComponentParameter(1, "Icon", iconValue);
                stackBuilder.AddComponentParameter(2, "Size", Size.Small);
                stackBuilder.CloseComponent();

                stackBuilder.OpenComponent<MudText>(3);
                stackBuilder.AddComponentParameter(4, "Typo", Typo.body2);
                stackBuilder.AddComponentParameter(5, "Style", "overflow: hidden; white-space: nowrap; text-overflow: ellipsis;");
                stackBuilder.AddAttribute(6, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(0, GetIconName(iconValue))));
                stackBuilder.CloseComponent();
            }));
            itemBuilder.CloseComponent();
        }));
        builder.CloseComponent();

        // Order index
        builder.OpenComponent<MudNumericField<int>>(70);
        builder.AddComponentParameter(71, "Label", Loc["AppDialog_OrderIdx"].Value);
        builder.AddComponentParameter(72, "Variant", Variant.Outlined);
        builder.AddComponentParameter(73, "Margin", Margin.Dense);
        builder.AddComponentParameter(74, "Value", Application.OrderIndex);
        builder.AddComponentParameter(75, "ValueChanged", EventCallback.Factory.Create<int>(this, value => Application.OrderIndex = value));
        builder.CloseComponent();

        // Switches
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "flex flex-col gap-2 pt-2");

        builder.OpenComponent<MudSwitch<bool>>(82);
        builder.AddComponentParameter(83, "Label", Loc["AppDialog_IsPublic"].Value);
        builder.AddComponentParameter(84, "Color", Color.Primary);
        builder.AddComponentParameter(85, "Value", Application.IsPublic);
        builder.AddComponentParameter(86, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => Application.IsPublic = value));
        builder.CloseComponent();

        // The new-window option is only offered for External applications. Its stored value is
        // kept when the switch is hidden.
        if (Application.Type == ApplicationType.External)
        {
            builder.OpenComponent<MudSwitch<bool>>(87);
            builder.AddComponentParameter(88, "Label", Loc["AppDialog_OpenNewWin"].Value);
            builder.AddComponentParameter(89, "Color", Color.Info);
            builder.AddComponentParameter(90, "Value", Application.OpenInNewWindow);
            builder.AddComponentParameter(91, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => Application.OpenInNewWindow = value));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudSwitch<bool>>(92);
        builder.AddComponentParameter(93, "Label", Loc["AppDialog_IsActive"].Value);
        builder.AddComponentParameter(94, "Color", Color.Success);
        builder.AddComponentParameter(95, "Value", Application.IsActive);
        builder.AddComponentParameter(96, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => Application.IsActive = value));
        builder.CloseComponent();

        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildActions(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "w-full px-6 py-4.5 border-t border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a] flex justify-end gap-3.5 items-center");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(5, "class", "px-5 py-2.5 rounded-xl border border-outline-variant/10 text-on-surface-variant hover:text-on-surface hover:bg-surface-container-high dark:hover:bg-[#2c2c2c] text-xs font-bold transition-all duration-300 hover:scale-[1.02] active:scale-95");
        builder.AddContent(6, Loc["AppDialog_BtnCancel"].Value);
        builder.CloseElement();

        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "type", "button");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
        // Disabled while `success` is false. Submit still re-validates before closing.
        builder.AddAttribute(10, "disabled", !success);
        builder.AddAttribute(11, "class", "px-6 py-2.5 bg-primary text-on-primary hover:brightness-110 active:scale-95 rounded-xl text-xs font-bold shadow-md hover:shadow-lg transition-all duration-300 flex items-center gap-2 hover:scale-[1.02]");
        builder.AddMarkupContent(12, "<span class=\"material-symbols-outlined text-[16px]\">save</span>");
        builder.OpenElement(13, "span");
        builder.AddContent(14, Loc["AppDialog_BtnSave"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Only new applications get a default icon. Existing ones keep what they already have.
        if (Application.Id == Guid.Empty) 
        {
             // Set a default app icon
             Application.Icon = Icons.Material.Filled.PlayCircleOutline;
        }
        // Blazor can render once while this await is pending. In that render Workflows and
        // AllIcons are still empty, and the fields fill in on the render after initialization
        // completes.
        await LoadWorkflows();
        LoadIcons();
    }

    private void LoadIcons() 
    {
        // Reads the public static fields of the filled Material icon class, including inherited
        // ones because of FlattenHierarchy.
        var type = typeof(MudBlazor.Icons.Material.Filled);
        var fields = type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy);

        foreach (var field in fields)
        {
             // IsLiteral without IsInitOnly selects const fields only, so static readonly fields
             // are skipped.
             if (field.IsLiteral && !field.IsInitOnly) 
             {
                 var value = field.GetValue(null) as string;
                 if (!string.IsNullOrEmpty(value)) 
                 { 
                     AllIcons.Add(value);
                     // If two constants share a value, AllIcons holds it twice and IconNames keeps
                     // the name that was read last.
                     IconNames[value] = field.Name;
                 }
             }
        }
    }

    private async Task<IEnumerable<string>> SearchIcons(string value, CancellationToken token)
    {
        // Yields so the method completes asynchronously, as the autocomplete's SearchFunc
        // signature expects.
        await Task.Yield();
        // Empty text returns the first 50 icons in reflection order.
        if (string.IsNullOrEmpty(value)) return AllIcons.Take(50);
        // An icon matches if its constant name contains the text, ignoring case, or its raw value
        // contains it with ordinal, case-sensitive matching. For example, "play" matches
        // PlayCircleOutline by name. Results are capped at 50.
        return AllIcons.Where(x => (IconNames.ContainsKey(x) && IconNames[x].Contains(value, StringComparison.InvariantCultureIgnoreCase)) || x.Contains(value))
                       .Take(50);
    }

    private string GetIconName(string iconValue) 
    {
        // Null, empty and unrecognised values, such as an icon saved from a set outside the filled
        // class, all display as "Unknown".
        if (string.IsNullOrEmpty(iconValue)) return "Unknown";
        return IconNames.TryGetValue(iconValue, out var name) ? name : "Unknown";
    }

    private async Task LoadWorkflows()
    {
        try
        {
            // The relative path is resolved against the base address of the "workflow" named
            // client registered elsewhere.
            var client = ClientFactory.CreateClient("workflow");
            var defs = await client.GetFromJsonAsync<List<WorkflowDefinitionDto>>("/api/workflow-definitions");
            if (defs != null)
            {
                 // Filter Actives and Group by RootId to get Latest Version of each
                 Workflows = defs
                    .Where(d => d.IsActive)
                    .GroupBy(d => d.RootId ?? d.Id)
                    .Select(g => g.OrderByDescending(x => x.Version).First())
                    .OrderBy(x => x.Name)
                    .ToList();
            }
        }
        catch (Exception e) { Console.WriteLine("Error loading workflows: " + e.Message); }
    }

    private void OnWorkflowSelected(Guid? workflowId)
    {
        // Clearing the selection stores null but keeps the name, URL and icon filled in by an
        // earlier pick.
        Application.WorkflowDefinitionId = workflowId;
        if (workflowId.HasValue)
        {
             // Looks the workflow up in the filtered list. An id that is not found only updates
             // WorkflowDefinitionId.
             var wf = Workflows.FirstOrDefault(w => w.Id == workflowId.Value);
             if (wf != null)
             {
                  // Bind Application Name to Workflow Name
                  Application.Name = wf.Name;
                  
                  // Set Url to point to instantiation
                  Application.Url = $"applications/{wf.Id}";
                  // Replaces the default or chosen icon with a fixed icon for workflow-linked
                  // applications.
                  Application.Icon = Icons.Material.Filled.PlayCircleFilled;
             }
        }
    }

    /// <summary>
    /// Closes the dialog as cancelled, without returning the edited object. The edits already made
    /// to it remain.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();

    private async Task Submit()
    {
        // Before the first render the form reference is not set, so there is nothing to validate
        // and Submit returns.
        if (form is null) return;
        // Validate checks every field and reports the outcome through IsValidChanged, which
        // updates `success` before it is read below.
        await form.Validate();
        if (success) 
        {
            // Returns the same Application instance the dialog was given, so the caller receives
            // the edited object.
            MudDialog.Close(DialogResult.Ok(Application));
        }
    }
}
