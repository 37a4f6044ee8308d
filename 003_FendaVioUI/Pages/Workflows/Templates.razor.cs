/*
 * Authorized Blazor page at /templates that lists workflow templates fetched from a "workflow"
 * HTTP API and lets the user start a new workflow from one or delete it. OnInitializedAsync calls
 * LoadTemplates, which fills TemplateList; BuildRenderTree draws a spinner, an empty notice or a
 * card grid depending on that field. Each card is drawn by RenderTemplateCard, whose buttons call
 * CreateFromTemplate (posts a new workflow definition, then navigates to the root) or
 * DeleteTemplate (confirms, deletes, then reloads the list). Three category helpers map a
 * template's category to badge classes, avatar classes and an icon name.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Resources;

namespace FendaVio.UI.Pages.Workflows;

[Authorize]
[Route("/templates")]
public class Templates : ComponentBase
{
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    /// <summary>
    /// Every request builds a client by the name "workflow", so relative paths such as
    /// "/api/templates" resolve against that client's base address.
    /// </summary>
    [Inject] private IHttpClientFactory ClientFactory { get; set; } = default!;

    /// <summary>
    /// Null means the first load has not finished and drives the spinner; an empty list means no
    /// templates or a failed first load.
    /// </summary>
    private List<WorkflowTemplateDto>? TemplateList;

    /// <summary>
    /// Sequence numbers are fixed literals per call site rather than counters, so Blazor's diff can
    /// match frames between renders; the helper methods keep their own literal numbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // PageTitle takes its text through a ChildContent render fragment, so the localized title
        // is written inside a lambda rather than as a plain attribute.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, Loc["Page_Templates_Title"].Value)));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "space-y-8 pb-20 mt-4");

        RenderHeader(builder);

        // Three mutually exclusive states: not loaded yet, loaded but empty, loaded with items.
        if (TemplateList == null)
        {
            builder.AddMarkupContent(5, "<div class=\"flex justify-center py-20\"><div class=\"w-10 h-10 border-4 border-primary border-t-transparent rounded-full animate-spin\"></div></div>");
        }
        else if (!TemplateList.Any())
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "p-6 bg-info/10 border border-info/20 rounded-xl flex items-center gap-3 text-info");
            builder.AddMarkupContent(8, "<span class=\"material-symbols-outlined text-[24px]\">info</span>");
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "text-sm font-semibold");
            builder.AddContent(11, Loc["Templates_NoTemplates"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "grid grid-cols-1 md:grid-cols-2 lg:grid-cols-3 gap-6");
            // One card per template, in the order the API returned them.
            foreach (var template in TemplateList)
            {
                RenderTemplateCard(builder, template);
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col md:flex-row md:items-end justify-between gap-4");

        builder.OpenElement(2, "div");
        builder.OpenElement(3, "h1");
        builder.AddAttribute(4, "class", "font-headline text-3xl font-bold text-on-surface tracking-tight");
        builder.AddContent(5, Loc["Templates_Header"].Value);
        builder.CloseElement();
        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", "text-sm text-on-surface-variant mt-1 font-medium");
        builder.AddContent(8, Loc["Templates_Desc"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(9, "a");
        builder.AddAttribute(10, "href", "/workflows/design");
        builder.AddAttribute(11, "class", "px-4 py-2 bg-primary text-on-primary rounded-lg text-sm font-semibold flex items-center shadow-sm hover:brightness-110 active:scale-95 transition-all");
        builder.AddMarkupContent(12, "<span class=\"material-symbols-outlined mr-2 text-[18px]\">add</span>");
        builder.AddContent(13, Loc["Btn_NewBlankWorkflow"].Value);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderTemplateCard(RenderTreeBuilder builder, WorkflowTemplateDto template)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bg-surface-container-low rounded-xl border border-outline-variant/10 shadow-[0_8px_30px_rgb(0,0,0,0.04)] dark:shadow-[0_8px_30px_rgb(0,0,0,0.2)] flex flex-col justify-between overflow-hidden transition-all duration-300 hover:-translate-y-1 hover:shadow-lg group");

        // Card header: icon, name and creation date
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "p-6 pb-4 flex items-start gap-4");
        builder.OpenElement(4, "div");
        // The literal ends in a space so the category classes join as separate tokens, e.g. "hr"
        // yields "... justify-center bg-warning/20 text-warning border border-warning/10".
        builder.AddAttribute(5, "class", "w-12 h-12 rounded-xl flex items-center justify-center " + GetCategoryAvatarClass(template.Category));
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "material-symbols-outlined text-[24px]");
        // The icon name is emitted as text; the material-symbols-outlined class renders it as a
        // glyph.
        builder.AddContent(8, GetCategorySymbolIcon(template.Category));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "flex-grow min-w-0");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "flex items-center justify-between gap-2");
        builder.OpenElement(13, "h3");
        builder.AddAttribute(14, "class", "font-headline text-base font-bold text-on-surface truncate");
        builder.AddAttribute(15, "title", template.Name);
        builder.AddContent(16, template.Name);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "text-[10px] font-bold text-on-surface-variant/60 block mt-1 tracking-wider uppercase");
        builder.AddContent(19, Loc["Templates_CreatedAt"].Value);
        builder.AddContent(20, " ");
        // ToShortDateString formats with the current culture, so the date layout follows the
        // user's locale settings.
        builder.AddContent(21, template.CreatedAt.ToShortDateString());
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Description
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "px-6 py-2 flex-grow");
        builder.OpenElement(24, "p");
        builder.AddAttribute(25, "class", "text-xs text-on-surface-variant leading-relaxed line-clamp-3");
        // Both null and "" fall back to the localized placeholder text.
        builder.AddContent(26, string.IsNullOrEmpty(template.Description) ? Loc["Templates_NoDescription"].ToString() : template.Description);
        builder.CloseElement();
        builder.CloseElement();

        // Footer: category badge and actions
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "p-6 pt-4 border-t border-outline-variant/10 bg-slate-50/20 dark:bg-slate-900/20 flex items-center justify-between gap-3");
        builder.OpenElement(29, "span");
        builder.AddAttribute(30, "class", "inline-flex items-center px-2.5 py-0.5 rounded-full text-[10px] font-bold uppercase tracking-wider " + GetCategoryBadgeClass(template.Category));
        builder.AddContent(31, template.Category);
        builder.CloseElement();

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "flex items-center gap-2");
        // Templates whose CreatedBy is exactly "system" (case-sensitive ordinal comparison) get no
        // delete button, only the create action.
        if (template.CreatedBy != "system")
        {
            builder.OpenElement(34, "button");
            builder.AddAttribute(35, "class", "w-8 h-8 rounded-lg hover:bg-error/10 flex items-center justify-center transition-colors text-error border border-transparent hover:border-error/20");
            // The lambda captures this card's template parameter, so each button deletes its own
            // Id; passing this as receiver makes the page re-render after the returned task
            // finishes.
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteTemplate(template.Id)));
            builder.AddAttribute(37, "title", Loc["Btn_DeleteTemplate"].Value);
            builder.AddMarkupContent(38, "<span class=\"material-symbols-outlined text-[18px]\">delete</span>");
            builder.CloseElement();
        }
        builder.OpenElement(39, "button");
        builder.AddAttribute(40, "class", "px-3.5 py-1.5 bg-primary text-on-primary rounded-lg text-xs font-bold hover:brightness-110 active:scale-95 transition-all shadow-sm flex items-center gap-1.5");
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CreateFromTemplate(template)));
        builder.AddMarkupContent(42, "<span class=\"material-symbols-outlined text-[16px]\">play_circle</span>");
        builder.AddContent(43, Loc["Btn_CreateFromTemplate"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Blazor renders once before this await completes, which is when the spinner appears; it
    /// renders again afterwards with the loaded list.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadTemplates();
    }

    private async Task LoadTemplates()
    {
        try
        {
            var client = ClientFactory.CreateClient("workflow");
            // GetFromJsonAsync throws on a non-success status or malformed JSON, landing in the
            // catch; a JSON body of null returns null and becomes an empty list.
            var result = await client.GetFromJsonAsync<List<WorkflowTemplateDto>>("/api/templates");
            TemplateList = result ?? new();
        }
        catch (Exception ex)
        {
            // ??= assigns only when still null: a failed first load shows the empty notice, while
            // a failed reload after a delete keeps the list already on screen.
            TemplateList ??= new();
            // The localized string is used as a composite format with the exception message as
            // argument {0}.
            Snackbar.Add(string.Format(Loc["Templates_LoadError"].ToString(), ex.Message), Severity.Error);
        }
    }

    private async Task CreateFromTemplate(WorkflowTemplateDto template)
    {
        try
        {
            var client = ClientFactory.CreateClient("workflow");
            // Anonymous object serialized by PostAsJsonAsync; the name and description come from
            // localized format strings with the template name as {0}, and the definition JSON is
            // passed through unchanged.
            var createReq = new
            {
                name = string.Format(Loc["Templates_CopySuffix"].ToString(), template.Name),
                description = string.Format(Loc["Templates_CreatedFrom"].ToString(), template.Name),
                definitionJson = template.DefinitionJson
            };
            var response = await client.PostAsJsonAsync("/api/workflow-definitions", createReq);
            // Only the status code is checked; the response body is not read, so any failure shows
            // the same generic error.
            if (response.IsSuccessStatusCode)
            {
                Snackbar.Add(Loc["Templates_CreateSuccess"], Severity.Success);
                // forceLoad false keeps the navigation inside the running app instead of reloading
                // the page from the server.
                Navigation.NavigateTo("/", forceLoad: false);
            }
            else
            {
                Snackbar.Add(Loc["Templates_CreateError"], Severity.Error);
            }
        }
        catch (Exception ex)
        {
            // Network or serialization exceptions reach here and are shown with their message
            // rather than propagating to the UI.
            Snackbar.Add(string.Format(Loc["Common_UnexpectedError"].ToString(), ex.Message), Severity.Error);
        }
    }

    private async Task DeleteTemplate(Guid id)
    {
        // ShowMessageBoxAsync yields true for the confirm button and false or null for cancel or
        // dismissal.
        var confirm = await DialogService.ShowMessageBoxAsync(
            Loc["Templates_DeleteTitle"].ToString(),
            Loc["Templates_DeleteConfirm"].ToString(),
            Loc["Btn_Delete"].ToString(),
            cancelText: Loc["Btn_Cancel"].ToString()
        );
        // Comparing with true treats both false and null as "do not delete".
        if (confirm != true) return;

        try
        {
            var client = ClientFactory.CreateClient("workflow");
            var response = await client.DeleteAsync($"/api/templates/{id}");
            if (response.IsSuccessStatusCode)
            {
                Snackbar.Add(Loc["Templates_DeleteSuccess"], Severity.Success);
                // The whole list is fetched again rather than removing the item locally, so the
                // grid reflects the server state; if that reload fails the previous list stays
                // visible.
                await LoadTemplates();
            }
            else
            {
                Snackbar.Add(Loc["Templates_DeleteError"], Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add(string.Format(Loc["Common_UnexpectedError"].ToString(), ex.Message), Severity.Error);
        }
    }

    /// <summary>
    /// Matching lowercases the category first, so "Finance" and "FINANCE" both pick the success
    /// style; a null category skips ToLower via ?. and falls to the default branch.
    /// </summary>
    private string GetCategoryBadgeClass(string category)
    {
        return category?.ToLower() switch
        {
            "hr" => "bg-warning/10 text-warning border border-warning/20",
            "finance" => "bg-success/10 text-success border border-success/20",
            "it" => "bg-info/10 text-info border border-info/20",
            _ => "bg-primary/10 text-primary border border-primary/20"
        };
    }

    /// <summary>
    /// Same keys as the badge helper but with stronger background and lighter border opacity, so
    /// avatar and badge of one card share a color family.
    /// </summary>
    private string GetCategoryAvatarClass(string category)
    {
        return category?.ToLower() switch
        {
            "hr" => "bg-warning/20 text-warning border border-warning/10",
            "finance" => "bg-success/20 text-success border border-success/10",
            "it" => "bg-info/20 text-info border border-info/10",
            _ => "bg-primary/20 text-primary border border-primary/10"
        };
    }

    /// <summary>
    /// Returns Material Symbols ligature names; unknown or null categories get the generic
    /// "category" icon.
    /// </summary>
    private string GetCategorySymbolIcon(string category)
    {
        return category?.ToLower() switch
        {
            "hr" => "people",
            "finance" => "payments",
            "it" => "computer",
            _ => "category"
        };
    }
}
