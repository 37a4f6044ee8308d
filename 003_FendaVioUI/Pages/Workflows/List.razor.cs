/*
 * Shows the signed-in user's workflow instances with status counters, status tabs, a text search,
 * sortable table columns and a card layout for narrow screens, plus a MudBlazor dialog that
 * collects start inputs for a workflow definition. OnInitializedAsync resolves the user's email
 * first, because LoadData sends it as a query value when it fetches the instances and then,
 * separately, the user directory used to turn assignees into names. Tab, search and sort choices
 * are plain fields that FilteredInstances reads again on every render, so each click or keystroke
 * only sets a field and re-renders. The start dialog shares FormFields, StartInputs and
 * SelectedFiles between PrepareStart, the field renderers, the visibility rules and ConfirmStart.
 * ConfirmStart posts the inputs, uploads chosen files against the returned instance id and then
 * reloads the list.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;
using FendaVio.Shared.Resources;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Security.Claims;

namespace FendaVio.UI.Pages.Workflows;

/// <summary>
/// Markup is built by hand in BuildRenderTree rather than from Razor; each helper is wrapped in its
/// own region by its caller, so its sequence numbers can restart at 0 without clashing with the
/// caller's numbers.
/// </summary>
[Authorize]
[Route("/workflows")]
public class List : ComponentBase
{
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    /// <summary>
    /// LoadData, ConfirmStart, ResumeWorkflow and the upload loop each create a named client
    /// ("workflow" or "identity") from this factory per call; the relative request paths depend on
    /// the base address configured for that name.
    /// </summary>
    [Inject] private IHttpClientFactory ClientFactory { get; set; } = default!;

    /// <summary>
    /// Null means the first load has not finished, and both the table and the cards show the
    /// spinner in that state; LoadData assigns an empty list on failure so the page moves on to the
    /// no-data message.
    /// </summary>
    private List<WorkflowInstanceDto>? Instances;
    /// <summary>
    /// Definition whose start dialog is open; ConfirmStart returns at once while this is null, and
    /// CancelStart resets it after a cancel or a successful start.
    /// </summary>
    private WorkflowDefinitionDto? SelectedDefinition;
    /// <summary>
    /// Passed to MudDialog as Visible and written back through VisibleChanged, so this field and
    /// the dialog stay in step.
    /// </summary>
    private bool IsStartModalOpen = false;

    private DialogOptions DialogOptions = new() { MaxWidth = MaxWidth.Medium, FullWidth = true, CloseButton = true };
    /// <summary>
    /// Assigned only when a definition has no FormFields and its Variables are used to build the
    /// form instead.
    /// </summary>
    private List<VariableDefinition> RequiredVariables = new();
    /// <summary>
    /// Fields of the start form in display order; PrepareStart replaces the list, RenderFormFields
    /// draws it and ConfirmStart walks it for the required check.
    /// </summary>
    private List<FormField> FormFields = new();
    /// <summary>
    /// Start values keyed by field name; the stored type follows the control: double for Number,
    /// DateTime for Date, bool for Boolean, string for text and select, and "file:" plus the file
    /// name for uploads. A missing key means nothing was entered, which both the required check and
    /// EvaluateCondition rely on.
    /// </summary>
    private Dictionary<string, object> StartInputs = new();

    /// <summary>
    /// One file per form field, keyed by field name; a second pick for the same field replaces the
    /// first. Cleared by PrepareStart and after UploadFilesForInstance has tried every file.
    /// </summary>
    private Dictionary<string, IBrowserFile> SelectedFiles = new();
    /// <summary>
    /// Stays null when the identity call fails, in which case GetAssigneeText shows the raw
    /// assignee value.
    /// </summary>
    private List<UserDto>? UserList;

    private string _searchQuery = "";
    /// <summary>
    /// "All" turns the status filter off; any other value is compared with each instance's Status
    /// by FilteredInstances.
    /// </summary>
    private string _selectedTab = "All";
    private HashSet<string> UserPermissions = new();
    /// <summary>
    /// Used as the userEmail query when loading instances and as uploadedBy when attaching files;
    /// remains empty when the authentication state has neither a name nor an email claim.
    /// </summary>
    private string CurrentUserEmail = "";

    // Column Sorting State
    private string _sortBy = "StartedAt";
    private bool _sortAscending = false;

    /// <summary>
    /// Builds the page in a fixed order: title, header, four counters, tabs with search, table,
    /// cards, and finally the start dialog outside the main container. The literal sequence numbers
    /// must stay tied to their positions for Blazor's diff, so an added element needs a new number
    /// rather than a renumbering of its neighbours.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // PageTitle takes its text as a ChildContent fragment, so the localized title is wrapped
        // by TextFragment.
        builder.AddAttribute(1, "ChildContent", TextFragment(Loc["Page_WorkflowsList_Title"]));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "space-y-6 pb-20");

        // Header
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "flex flex-col md:flex-row md:items-end justify-between gap-4");
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "h1");
        builder.AddAttribute(8, "class", "font-headline text-3xl font-bold text-on-surface tracking-tight");
        builder.AddContent(9, Loc["WorkflowsList_Header"]);
        builder.CloseElement();
        builder.OpenElement(10, "p");
        builder.AddAttribute(11, "class", "text-sm text-on-surface-variant mt-1 font-medium");
        builder.AddContent(12, Loc["WorkflowsList_Desc"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Status counters
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "grid grid-cols-2 lg:grid-cols-4 gap-4");
        builder.OpenRegion(15);
        // Counters read the whole Instances list, not FilteredInstances, so they stay the same
        // whichever tab or search is active; a null list shows 0 on every card.
        RenderStatCard(builder, "bg-primary/10 text-primary", "text-xl", "account_tree", "WorkflowsList_Total", Instances?.Count ?? 0);
        builder.CloseRegion();
        builder.OpenRegion(16);
        // Status strings are compared exactly here, so "Running" counts but "running" does not,
        // unlike the case-insensitive tab filter.
        RenderStatCard(builder, "bg-blue-500/10 text-blue-500", "text-xl animate-spin-slow", "sync", "WorkflowsList_Running", Instances?.Count(i => i.Status == "Running") ?? 0);
        builder.CloseRegion();
        builder.OpenRegion(17);
        RenderStatCard(builder, "bg-success/10 text-success", "text-xl", "check_circle", "WorkflowsList_Completed", Instances?.Count(i => i.Status == "Completed") ?? 0);
        builder.CloseRegion();
        builder.OpenRegion(18);
        // The last card adds two statuses together, e.g. two Failed and one Suspended instance
        // show 3.
        RenderStatCard(builder, "bg-error/10 text-error", "text-xl", "warning", "WorkflowsList_ErrorSuspended", Instances?.Count(i => i.Status == "Failed" || i.Status == "Suspended") ?? 0);
        builder.CloseRegion();
        builder.CloseElement();

        // Tabs and search
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "flex flex-col lg:flex-row gap-4 justify-between items-stretch lg:items-center");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "flex items-center gap-1.5 p-1 bg-surface-container-low dark:bg-white/5 border border-outline-variant/10 rounded-xl max-w-full overflow-x-auto hide-scrollbar shrink-0");
        builder.OpenRegion(23);
        // The tab value passed here is the exact string FilteredInstances compares with Status,
        // and RenderTab compares it with _selectedTab to pick the highlighted style.
        RenderTab(builder, "All", "bg-primary text-on-primary shadow-sm", "WorkflowsList_All");
        builder.CloseRegion();
        builder.OpenRegion(24);
        RenderTab(builder, "Running", "bg-blue-500 text-white shadow-sm", "WorkflowsList_Running");
        builder.CloseRegion();
        builder.OpenRegion(25);
        RenderTab(builder, "Completed", "bg-success text-white shadow-sm", "WorkflowsList_Completed");
        builder.CloseRegion();
        builder.OpenRegion(26);
        RenderTab(builder, "Suspended", "bg-warning text-white shadow-sm", "WorkflowsList_Suspended");
        builder.CloseRegion();
        builder.OpenRegion(27);
        RenderTab(builder, "Failed", "bg-error text-white shadow-sm", "WorkflowsList_Failed");
        builder.CloseRegion();
        builder.CloseElement();

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "relative flex-1 lg:max-w-xs");
        builder.AddMarkupContent(30, "<span class=\"material-symbols-outlined absolute left-3.5 top-1/2 -translate-y-1/2 text-on-surface-variant/40 text-sm shrink-0\">search</span>");
        builder.OpenElement(31, "input");
        builder.AddAttribute(32, "class", "w-full bg-surface-container-low dark:bg-white/5 text-on-surface border border-outline-variant/10 focus:ring-2 focus:ring-primary/20 pl-10 pr-4 py-2.5 text-xs transition-all rounded-xl placeholder:text-on-surface-variant/40");
        builder.AddAttribute(33, "placeholder", Loc["WorkflowsList_SearchPlaceholder"]);
        builder.AddAttribute(34, "type", "text");
        // The input shows _searchQuery and oninput updates it on every keystroke, so the list
        // narrows while typing rather than on blur.
        builder.AddAttribute(35, "value", _searchQuery);
        builder.AddAttribute(36, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearchChanged));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Desktop table
        builder.OpenRegion(37);
        // Table and cards are both rendered every time; the CSS classes "hidden md:block" and
        // "block md:hidden" decide which one is visible at a given width, so FilteredInstances is
        // enumerated for both.
        RenderTable(builder);
        builder.CloseRegion();

        // Mobile cards
        builder.OpenRegion(38);
        RenderCards(builder);
        builder.CloseRegion();

        builder.CloseElement();

        builder.OpenRegion(39);
        // The dialog component is always in the tree; whether it shows is decided only by
        // IsStartModalOpen.
        RenderStartDialog(builder);
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps a string as a RenderFragment for ChildContent parameters; a null string adds no text.
    /// </summary>
    private static RenderFragment TextFragment(string? text) => builder => builder.AddContent(0, text);

    /// <summary>
    /// Draws one counter card: an icon tile coloured by colorClass, a localized label and the
    /// number passed in as value.
    /// </summary>
    private void RenderStatCard(RenderTreeBuilder builder, string colorClass, string iconClass, string icon, string labelKey, int value)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "p-5 rounded-2xl bg-surface-container-low dark:bg-white/5 border border-outline-variant/10 shadow-sm hover:shadow-md hover:scale-[1.01] transition-all duration-300 flex flex-col sm:flex-row items-start sm:items-center gap-3 sm:gap-4");
        // This string is inserted as raw HTML with the arguments interpolated unencoded; every
        // call in BuildRenderTree passes fixed literals.
        builder.AddMarkupContent(2, $"<div class=\"w-10 h-10 rounded-xl flex items-center justify-center {colorClass} shrink-0\"><span class=\"material-symbols-outlined {iconClass}\">{icon}</span></div>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "min-w-0");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "text-[10px] font-bold text-on-surface-variant opacity-60 block uppercase tracking-wider");
        builder.AddContent(7, Loc[labelKey]);
        builder.CloseElement();
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "text-xl font-black text-on-surface block mt-0.5");
        builder.AddContent(10, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws one status tab button; clicking it sets _selectedTab, and because the callback is
    /// created with this component as receiver, the page re-renders after the handler and
    /// FilteredInstances applies the new tab.
    /// </summary>
    private void RenderTab(RenderTreeBuilder builder, string tab, string activeClass, string labelKey)
    {
        builder.OpenElement(0, "button");
        // The lambda captures the tab argument of this call, so each button sets its own value.
        builder.AddAttribute(1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _selectedTab = tab));
        // Only the button whose tab equals _selectedTab gets activeClass; the others share the
        // muted hover style.
        builder.AddAttribute(2, "class", "px-4 py-2 rounded-lg text-xs font-bold transition-all " + (_selectedTab == tab ? activeClass : "text-on-surface-variant hover:bg-surface-container-high dark:hover:bg-white/5"));
        builder.AddContent(3, Loc[labelKey]);
        builder.CloseElement();
    }

    /// <summary>
    /// Spinner with a loading caption, used by both the table and the cards while Instances is
    /// null.
    /// </summary>
    private void RenderLoading(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col items-center gap-2 opacity-60");
        builder.AddMarkupContent(2, "<div class=\"w-6 h-6 border-2 border-primary border-t-transparent rounded-full animate-spin\"></div>");
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "text-xs font-semibold");
        builder.AddContent(5, Loc["Common_LoadingData"]);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// No-data icon and caption, used when Instances has loaded but FilteredInstances yields
    /// nothing.
    /// </summary>
    private void RenderEmpty(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<span class=\"material-symbols-outlined text-3xl mb-2 block\">search_off</span>");
        builder.OpenElement(1, "p");
        builder.AddAttribute(2, "class", "text-xs font-bold");
        builder.AddContent(3, Loc["WorkflowsList_NoData"]);
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the wide-screen table with seven columns and one of three bodies: a spinner while
    /// Instances is null, a no-data row when the filters leave nothing, or one row per filtered
    /// instance.
    /// </summary>
    private void RenderTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "hidden md:block bg-surface-container-low dark:bg-white/5 rounded-2xl border border-outline-variant/10 shadow-[0_8px_30px_rgb(0,0,0,0.02)] overflow-hidden");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "overflow-x-auto");
        builder.OpenElement(4, "table");
        builder.AddAttribute(5, "class", "w-full text-left border-collapse");
        builder.OpenElement(6, "thead");
        builder.OpenElement(7, "tr");
        builder.AddAttribute(8, "class", "text-on-surface-variant text-[10px] font-bold uppercase tracking-widest border-b border-outline-variant/10 bg-surface-container-low/50");
        builder.OpenRegion(9);
        RenderSortableHeader(builder, "DefinitionName", "WorkflowsList_Col_Workflow");
        builder.CloseRegion();
        builder.OpenRegion(10);
        RenderSortableHeader(builder, "Status", "WorkflowsList_Col_Status");
        builder.CloseRegion();
        builder.OpenRegion(11);
        RenderSortableHeader(builder, "CurrentStep", "WorkflowsList_Col_CurrentStep");
        builder.CloseRegion();
        builder.OpenRegion(12);
        RenderSortableHeader(builder, "CurrentAssignee", "WorkflowsList_Col_Assignee");
        builder.CloseRegion();
        // Wait time is a plain header because FilteredInstances has no sort key for it.
        builder.OpenElement(13, "th");
        builder.AddAttribute(14, "class", "px-6 py-4");
        builder.AddContent(15, Loc["WorkflowsList_Col_WaitTime"]);
        builder.CloseElement();
        builder.OpenRegion(16);
        RenderSortableHeader(builder, "StartedAt", "WorkflowsList_Col_StartedAt");
        builder.CloseRegion();
        builder.OpenElement(17, "th");
        builder.AddAttribute(18, "class", "px-6 py-4 text-right");
        builder.AddContent(19, Loc["WorkflowsList_Col_Action"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(20, "tbody");
        builder.AddAttribute(21, "class", "divide-y divide-outline-variant/5");
        if (Instances == null)
        {
            builder.OpenElement(22, "tr");
            builder.OpenElement(23, "td");
            // Spans all seven columns (workflow, status, step, assignee, wait time, started,
            // action) so the message is centred across the table.
            builder.AddAttribute(24, "colspan", "7");
            builder.AddAttribute(25, "class", "px-6 py-12 text-center");
            builder.OpenRegion(26);
            RenderLoading(builder);
            builder.CloseRegion();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (!FilteredInstances.Any())
        {
            builder.OpenElement(27, "tr");
            builder.OpenElement(28, "td");
            builder.AddAttribute(29, "colspan", "7");
            builder.AddAttribute(30, "class", "px-6 py-12 text-center text-on-surface-variant opacity-60");
            builder.OpenRegion(31);
            RenderEmpty(builder);
            builder.CloseRegion();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            foreach (var instance in FilteredInstances)
            {
                // Every row uses the same region number and no key is set, so the diff pairs old
                // and new rows by position.
                builder.OpenRegion(32);
                RenderTableRow(builder, instance);
                builder.CloseRegion();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws a clickable header cell that calls SortBy with its column name; only the header
    /// matching _sortBy shows an arrow, up for ascending and down for descending.
    /// </summary>
    private void RenderSortableHeader(RenderTreeBuilder builder, string column, string labelKey)
    {
        builder.OpenElement(0, "th");
        builder.AddAttribute(1, "class", "px-6 py-4 cursor-pointer hover:bg-surface-container-high/50 transition-colors");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortBy(column)));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "flex items-center gap-1");
        builder.OpenElement(5, "span");
        builder.AddContent(6, Loc[labelKey]);
        builder.CloseElement();
        if (_sortBy == column)
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "material-symbols-outlined text-[14px]");
            builder.AddContent(9, _sortAscending ? "arrow_upward" : "arrow_downward");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws one instance as seven cells in the same order as the headers built in RenderTable.
    /// </summary>
    private void RenderTableRow(RenderTreeBuilder builder, WorkflowInstanceDto instance)
    {
        builder.OpenElement(0, "tr");
        builder.AddAttribute(1, "class", "hover:bg-surface-container-lowest/30 dark:hover:bg-white/2 transition-all duration-300 group");

        builder.OpenElement(2, "td");
        builder.AddAttribute(3, "class", "px-6 py-4");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "flex flex-col");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "text-sm font-bold text-on-surface group-hover:text-primary transition-colors");
        builder.AddContent(8, instance.DefinitionName);
        builder.CloseElement();
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "text-[9px] font-semibold text-on-surface-variant opacity-50 mt-0.5");
        builder.AddContent(11, "ID: ");
        // The table shows the full id, while RenderCard shortens it.
        builder.AddContent(12, instance.Id);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(13, "td");
        builder.AddAttribute(14, "class", "px-6 py-4");
        builder.OpenElement(15, "span");
        // GetStatusClass and GetStatusText fall back to a neutral style and the raw status text
        // for values outside the four known statuses.
        builder.AddAttribute(16, "class", "inline-flex items-center px-3 py-1 rounded-full text-[10px] font-bold uppercase tracking-wide " + GetStatusClass(instance.Status));
        builder.AddMarkupContent(17, "<span class=\"w-1.5 h-1.5 rounded-full mr-2 bg-current animate-pulse\"></span>");
        builder.AddContent(18, GetStatusText(instance.Status));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(19, "td");
        builder.AddAttribute(20, "class", "px-6 py-4");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "flex items-center gap-2");
        builder.AddMarkupContent(23, "<span class=\"material-symbols-outlined text-[15px] text-on-surface-variant/40\">rebase_edit</span>");
        builder.OpenElement(24, "span");
        builder.AddAttribute(25, "class", "text-xs font-bold text-on-surface");
        builder.AddContent(26, instance.CurrentStep);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(27, "td");
        builder.AddAttribute(28, "class", "px-6 py-4");
        builder.OpenElement(29, "span");
        builder.AddAttribute(30, "class", "text-xs font-semibold text-on-surface-variant");
        builder.AddContent(31, GetAssigneeText(instance.CurrentAssignee));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(32, "td");
        builder.AddAttribute(33, "class", "px-6 py-4");
        // Wait time is shown only for Running instances and is measured from CurrentStepStartedAt,
        // i.e. how long the current step has been waiting, not how long the whole instance has
        // run.
        if (instance.Status == "Running")
        {
            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "class", "inline-flex items-center px-2 py-0.5 rounded bg-amber-500/10 text-amber-600 dark:text-amber-400 text-[10px] font-bold border border-amber-500/20");
            builder.AddMarkupContent(36, "<span class=\"material-symbols-outlined text-[12px] mr-1\">schedule</span>");
            builder.AddContent(37, GetWaitTimeText(instance.CurrentStepStartedAt));
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(38, "<span class=\"text-xs text-on-surface-variant opacity-40\">-</span>");
        }
        builder.CloseElement();

        builder.OpenElement(39, "td");
        builder.AddAttribute(40, "class", "px-6 py-4");
        builder.OpenElement(41, "span");
        builder.AddAttribute(42, "class", "text-xs font-semibold text-on-surface-variant opacity-75");
        // ToLocalTime converts to the local zone before "g" formats a short date and short time in
        // the current culture.
        builder.AddContent(43, instance.StartedAt.ToLocalTime().ToString("g"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(44, "td");
        builder.AddAttribute(45, "class", "px-6 py-4 text-right");
        builder.OpenElement(46, "a");
        // Links to the instance detail page for this id.
        builder.AddAttribute(47, "href", "/workflows/view/" + instance.Id.ToString());
        builder.AddAttribute(48, "class", "inline-flex items-center justify-center w-8 h-8 rounded-xl bg-surface-container-lowest dark:bg-white/5 text-on-surface-variant hover:text-primary hover:bg-primary/10 transition-all shadow-sm border border-outline-variant/10 hover:scale-105 active:scale-95 duration-200");
        builder.AddMarkupContent(49, "<span class=\"material-symbols-outlined text-[16px]\">visibility</span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Card list for narrow screens, with the same three states as RenderTable: spinner while
    /// loading, no-data box when filters leave nothing, otherwise one card per filtered instance.
    /// </summary>
    private void RenderCards(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "block md:hidden space-y-4");
        if (Instances == null)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "p-12 text-center bg-surface-container-low dark:bg-white/5 rounded-2xl border border-outline-variant/10");
            builder.OpenRegion(4);
            RenderLoading(builder);
            builder.CloseRegion();
            builder.CloseElement();
        }
        else if (!FilteredInstances.Any())
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "p-12 text-center bg-surface-container-low dark:bg-white/5 rounded-2xl border border-outline-variant/10 text-on-surface-variant opacity-60");
            builder.OpenRegion(7);
            RenderEmpty(builder);
            builder.CloseRegion();
            builder.CloseElement();
        }
        else
        {
            foreach (var instance in FilteredInstances)
            {
                builder.OpenRegion(8);
                RenderCard(builder, instance);
                builder.CloseRegion();
            }
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Small caption above each card value; it reuses the table's column label keys.
    /// </summary>
    private void RenderCardLabel(RenderTreeBuilder builder, string labelKey)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "text-[10px] font-semibold text-on-surface-variant opacity-50 block mb-1");
        builder.AddContent(2, Loc[labelKey]);
        builder.CloseElement();
    }

    /// <summary>
    /// Draws one instance as a card whose thick left border colour comes from GetStatusBorderClass,
    /// with a two-by-two grid for step, assignee, wait time and start time.
    /// </summary>
    private void RenderCard(RenderTreeBuilder builder, WorkflowInstanceDto instance)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "p-5 rounded-2xl bg-surface-container-low dark:bg-white/5 border-l-4 " + GetStatusBorderClass(instance.Status) + " border-r border-t border-b border-outline-variant/10 shadow-sm relative overflow-hidden transition-all hover:scale-[1.01]");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex justify-between items-start gap-4 mb-3");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "min-w-0 flex-1");
        builder.OpenElement(6, "h4");
        builder.AddAttribute(7, "class", "font-bold text-sm text-on-surface truncate");
        builder.AddContent(8, instance.DefinitionName);
        builder.CloseElement();
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "text-[9px] font-semibold text-on-surface-variant opacity-50 block mt-0.5");
        builder.AddContent(11, "ID: ");
        // Only the first eight characters of the id are shown, followed by "...", to fit the
        // narrow layout.
        builder.AddContent(12, instance.Id.ToString().Substring(0, 8));
        builder.AddContent(13, "...");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "inline-flex items-center px-2.5 py-1 rounded-full text-[9px] font-bold uppercase tracking-wide shrink-0 " + GetStatusClass(instance.Status));
        builder.AddContent(16, GetStatusText(instance.Status));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "grid grid-cols-2 gap-4 pt-3 border-t border-outline-variant/5 text-xs");

        builder.OpenElement(19, "div");
        builder.OpenRegion(20);
        RenderCardLabel(builder, "WorkflowsList_Col_CurrentStep");
        builder.CloseRegion();
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "flex items-center gap-1.5 text-on-surface font-bold truncate");
        builder.AddMarkupContent(23, "<span class=\"material-symbols-outlined text-sm text-on-surface-variant/40\">rebase_edit</span>");
        builder.OpenElement(24, "span");
        builder.AddAttribute(25, "class", "truncate");
        builder.AddContent(26, instance.CurrentStep);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(27, "div");
        builder.OpenRegion(28);
        RenderCardLabel(builder, "WorkflowsList_Col_Assignee");
        builder.CloseRegion();
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "flex items-center gap-1.5 text-on-surface font-semibold truncate");
        builder.AddMarkupContent(31, "<span class=\"material-symbols-outlined text-sm text-on-surface-variant/40\">person</span>");
        builder.OpenElement(32, "span");
        builder.AddAttribute(33, "class", "truncate");
        builder.AddContent(34, GetAssigneeText(instance.CurrentAssignee));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(35, "div");
        builder.OpenRegion(36);
        RenderCardLabel(builder, "WorkflowsList_Col_WaitTime");
        builder.CloseRegion();
        // Same rule as the table: a wait time only for Running instances, a dash otherwise.
        if (instance.Status == "Running")
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "flex items-center gap-1 text-amber-600 dark:text-amber-400 font-bold");
            builder.AddMarkupContent(39, "<span class=\"material-symbols-outlined text-sm\">schedule</span>");
            builder.OpenElement(40, "span");
            builder.AddContent(41, GetWaitTimeText(instance.CurrentStepStartedAt));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(42, "<span class=\"text-on-surface-variant opacity-40 block mt-0.5\">-</span>");
        }
        builder.CloseElement();

        builder.OpenElement(43, "div");
        builder.OpenRegion(44);
        // Uses a shorter label key than the table header to fit the card grid.
        RenderCardLabel(builder, "WorkflowsList_Col_StartedAtShort");
        builder.CloseRegion();
        builder.OpenElement(45, "span");
        builder.AddAttribute(46, "class", "text-on-surface font-semibold text-[11px] block mt-0.5");
        builder.AddContent(47, instance.StartedAt.ToLocalTime().ToString("g"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "mt-4 pt-3 border-t border-outline-variant/5 flex justify-end");
        builder.OpenElement(50, "a");
        builder.AddAttribute(51, "href", "/workflows/view/" + instance.Id.ToString());
        builder.AddAttribute(52, "class", "inline-flex items-center gap-2 px-4 py-2 rounded-xl bg-primary text-on-primary text-xs font-bold hover:bg-primary-container hover:text-on-primary-container transition-all shadow-sm");
        builder.AddMarkupContent(53, "<span class=\"material-symbols-outlined text-sm\">visibility</span>");
        builder.OpenElement(54, "span");
        builder.AddContent(55, Loc["WorkflowsList_ViewDetails"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the start dialog with a title naming the selected definition, the dynamic form as
    /// content, and Cancel and Start buttons.
    /// </summary>
    private void RenderStartDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Options", DialogOptions);
        builder.AddComponentParameter(2, "Visible", IsStartModalOpen);
        // Writes dialog-driven visibility changes back into IsStartModalOpen so the next render
        // does not reopen or hide it unexpectedly.
        builder.AddComponentParameter(3, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => IsStartModalOpen = value));
        builder.AddAttribute(4, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(0);
            title.AddComponentParameter(1, "Typo", Typo.h6);
            title.AddAttribute(2, "ChildContent", (RenderFragment)(text =>
            {
                text.OpenComponent<MudIcon>(0);
                text.AddComponentParameter(1, "Icon", Icons.Material.Filled.PlayArrow);
                text.AddComponentParameter(2, "Class", "mr-3");
                text.CloseComponent();
                text.AddContent(3, " ");
                // The localized title is a format template filled with the definition name; a null
                // SelectedDefinition inserts an empty name.
                text.AddContent(4, string.Format(Loc["WorkflowsList_StartWorkflow"].ToString(), SelectedDefinition?.Name));
            }));
            title.CloseComponent();
        }));
        builder.AddAttribute(5, "DialogContent", (RenderFragment)RenderStartForm);
        builder.AddAttribute(6, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(0);
            // Cancel calls CancelStart, which hides the dialog and clears the selected definition.
            actions.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelStart));
            actions.AddAttribute(2, "ChildContent", TextFragment(Loc["Btn_Cancel"]));
            actions.CloseComponent();
            actions.OpenComponent<MudButton>(3);
            actions.AddComponentParameter(4, "Color", Color.Primary);
            actions.AddComponentParameter(5, "Variant", Variant.Filled);
            // Start calls ConfirmStart, which leaves the dialog open when validation or the start
            // request fails and closes it only after a successful start.
            actions.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmStart));
            actions.AddAttribute(7, "ChildContent", TextFragment(Loc["Btn_Start"]));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps the form in a container capped at 500 pixels high with vertical scrolling, so long
    /// forms scroll inside the dialog instead of stretching it.
    /// </summary>
    private void RenderStartForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "max-height: 500px; overflow-y: auto;");
        builder.OpenComponent<MudText>(2);
        builder.AddComponentParameter(3, "Typo", Typo.body2);
        builder.AddComponentParameter(4, "Class", "mb-3");
        builder.AddAttribute(5, "ChildContent", TextFragment(Loc["WorkflowsList_EnterStartData"]));
        builder.CloseComponent();
        builder.OpenComponent<MudGrid>(6);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)RenderFormFields);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Adds one grid item per visible field; visibility is evaluated on every render, so a field
    /// whose VisibleWhen depends on another input appears or disappears as soon as that input
    /// changes and the component re-renders.
    /// </summary>
    private void RenderFormFields(RenderTreeBuilder builder)
    {
        foreach (var field in FormFields)
        {
            if (IsFieldVisible(field))
            {
                builder.OpenComponent<MudItem>(0);
                builder.AddComponentParameter(1, "xs", 12);
                // Full width on small screens; from md up the field takes ColumnSpan of the 12
                // grid columns, e.g. 6 gives half width, and 0 or a negative value falls back to
                // the full 12.
                builder.AddComponentParameter(2, "md", field.ColumnSpan > 0 ? field.ColumnSpan : 12);
                builder.AddAttribute(3, "ChildContent", (RenderFragment)(item => RenderField(item, field)));
                builder.CloseComponent();
            }
        }

        // The fallback message appears only when the list itself is empty; when fields exist but
        // all are hidden, the grid is left empty.
        if (!FormFields.Any())
        {
            builder.OpenComponent<MudItem>(4);
            builder.AddComponentParameter(5, "xs", 12);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudText>(0);
                item.AddComponentParameter(1, "Typo", Typo.body2);
                item.AddComponentParameter(2, "Color", Color.Secondary);
                item.AddAttribute(3, "ChildContent", TextFragment(Loc["WorkflowsList_NoExtraData"]));
                item.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Picks an input control by field.Type and binds it to StartInputs under field.Name; any type
    /// not listed, including a missing one, gets a single-line text field. Each case uses its own
    /// range of sequence numbers.
    /// </summary>
    private void RenderField(RenderTreeBuilder builder, FormField field)
    {
        // An empty or null label falls back to the field's name.
        var label = string.IsNullOrEmpty(field.Label) ? field.Name : field.Label;

        switch (field.Type)
        {
            case "Number":
                // The value is read back through GetDoubleValue on each render, and ValueChanged
                // stores a double or, when cleared, removes the key through SetInput.
                builder.OpenComponent<MudNumericField<double?>>(0);
                builder.AddComponentParameter(1, "Label", label);
                builder.AddComponentParameter(2, "Value", GetDoubleValue(field.Name));
                builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<double?>(this, v => SetInput(field.Name, v)));
                builder.AddComponentParameter(4, "Required", field.IsRequired);
                builder.AddComponentParameter(5, "Variant", Variant.Outlined);
                builder.AddComponentParameter(6, "Margin", Margin.Dense);
                // Without a MinValue the lower bound is 0, so negative numbers are limited unless
                // the field sets its own minimum; without a MaxValue the upper bound is
                // double.MaxValue.
                builder.AddComponentParameter(7, "Min", field.MinValue ?? 0);
                builder.AddComponentParameter(8, "Max", field.MaxValue ?? double.MaxValue);
                builder.CloseComponent();
                break;

            case "Date":
                // Both pickers write the same StartInputs key: SetDateInputPart keeps the stored
                // time of day when the date changes, and SetTimeInputPart keeps the stored date
                // when the time changes.
                if (field.EnableTime)
                {
                    builder.OpenElement(10, "div");
                    builder.AddAttribute(11, "class", "d-flex gap-2");
                    builder.OpenComponent<MudDatePicker>(12);
                    builder.AddComponentParameter(13, "Label", label);
                    builder.AddComponentParameter(14, "Date", GetDateValue(field.Name));
                    builder.AddComponentParameter(15, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => SetDateInputPart(field.Name, v)));
                    builder.AddComponentParameter(16, "Required", field.IsRequired);
                    builder.AddComponentParameter(17, "Variant", Variant.Outlined);
                    builder.AddComponentParameter(18, "Margin", Margin.Dense);
                    builder.AddComponentParameter(19, "Class", "flex-grow-1");
                    builder.CloseComponent();
                    builder.OpenElement(20, "div");
                    builder.AddAttribute(21, "style", "max-width: 150px; width: 100%;");
                    builder.OpenComponent<MudTimePicker>(22);
                    // AddComponentParameter takes an object, so the cast hands the picker a string
                    // rather than the LocalizedString itself.
                    builder.AddComponentParameter(23, "Label", (string)Loc["WorkflowsList_Time"]);
                    builder.AddComponentParameter(24, "Time", GetTimeValue(field.Name));
                    builder.AddComponentParameter(25, "TimeChanged", EventCallback.Factory.Create<TimeSpan?>(this, v => SetTimeInputPart(field.Name, v)));
                    builder.AddComponentParameter(26, "Variant", Variant.Outlined);
                    builder.AddComponentParameter(27, "Margin", Margin.Dense);
                    builder.AddComponentParameter(28, "PickerVariant", PickerVariant.Dialog);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenComponent<MudDatePicker>(30);
                    builder.AddComponentParameter(31, "Label", label);
                    builder.AddComponentParameter(32, "Date", GetDateValue(field.Name));
                    // Date-only fields store the picked DateTime unchanged, or remove the key when
                    // the date is cleared.
                    builder.AddComponentParameter(33, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => SetInput(field.Name, v)));
                    builder.AddComponentParameter(34, "Required", field.IsRequired);
                    builder.AddComponentParameter(35, "Variant", Variant.Outlined);
                    builder.AddComponentParameter(36, "Margin", Margin.Dense);
                    builder.CloseComponent();
                }
                break;

            case "Boolean":
                // The checkbox passes no Required flag; it starts unchecked through GetBoolValue,
                // and once toggled it stores true or false, so the key then stays present either
                // way.
                builder.OpenComponent<MudCheckBox<bool>>(40);
                builder.AddComponentParameter(41, "Label", label);
                builder.AddComponentParameter(42, "Value", GetBoolValue(field.Name));
                builder.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => SetInput(field.Name, v)));
                builder.AddComponentParameter(44, "Color", Color.Primary);
                builder.CloseComponent();
                break;

            case "Select":
                builder.OpenComponent<MudSelect<string>>(50);
                builder.AddComponentParameter(51, "Label", label);
                builder.AddComponentParameter(52, "Value", GetStringValue(field.Name));
                builder.AddComponentParameter(53, "ValueChanged", EventCallback.Factory.Create<string>(this, v => SetInput(field.Name, v)));
                builder.AddComponentParameter(54, "Required", field.IsRequired);
                builder.AddComponentParameter(55, "Variant", Variant.Outlined);
                builder.AddComponentParameter(56, "Margin", Margin.Dense);
                builder.AddAttribute(57, "ChildContent", (RenderFragment)(options =>
                {
                    options.OpenComponent<MudSelectItem<string>>(0);
                    // The blank first option has the value "", which SetInput stores as a present
                    // key rather than removing it.
                    options.AddComponentParameter(1, "Value", "");
                    options.AddAttribute(2, "ChildContent", TextFragment(Loc["Common_Select"]));
                    options.CloseComponent();
                    // Options are optional; with none, the select offers only the blank entry.
                    if (field.Options != null)
                    {
                        foreach (var opt in field.Options)
                        {
                            options.OpenComponent<MudSelectItem<string>>(3);
                            options.AddComponentParameter(4, "Value", opt.Value);
                            options.AddAttribute(5, "ChildContent", TextFragment(opt.Label));
                            options.CloseComponent();
                        }
                    }
                }));
                builder.CloseComponent();
                break;

            case "TextArea":
                builder.OpenComponent<MudTextField<string>>(60);
                builder.AddComponentParameter(61, "Label", label);
                builder.AddComponentParameter(62, "Value", GetStringValue(field.Name));
                builder.AddComponentParameter(63, "ValueChanged", EventCallback.Factory.Create<string>(this, v => SetInput(field.Name, v)));
                builder.AddComponentParameter(64, "Required", field.IsRequired);
                builder.AddComponentParameter(65, "Variant", Variant.Outlined);
                builder.AddComponentParameter(66, "Margin", Margin.Dense);
                builder.AddComponentParameter(67, "Lines", 3);
                builder.AddComponentParameter(68, "Placeholder", field.Placeholder);
                builder.CloseComponent();
                break;

            // A pick goes through OnFileSelected, which keeps the file in SelectedFiles and a
            // "file:" marker in StartInputs; the actual upload waits until ConfirmStart has an
            // instance id.
            case "FileUpload":
                builder.OpenComponent<MudFileUpload<IBrowserFile>>(70);
                builder.AddComponentParameter(71, "FilesChanged", EventCallback.Factory.Create<IBrowserFile>(this, file => OnFileSelected(field.Name, file)));
                builder.AddAttribute(72, "CustomContent", (RenderFragment<MudFileUpload<IBrowserFile>>)(fileUpload => upload =>
                {
                    upload.OpenComponent<MudButton>(1);
                    upload.AddComponentParameter(2, "Variant", Variant.Outlined);
                    // The button turns to the success colour and shows the chosen file's name once
                    // this field has a file, otherwise it shows the field label.
                    upload.AddComponentParameter(3, "Color", SelectedFiles.ContainsKey(field.Name) ? Color.Success : Color.Primary);
                    upload.AddComponentParameter(4, "StartIcon", Icons.Material.Filled.CloudUpload);
                    upload.AddAttribute(5, "ChildContent", TextFragment(SelectedFiles.ContainsKey(field.Name) ? SelectedFiles[field.Name].Name : label));
                    // The custom button opens the browser's file picker through the upload
                    // component passed into CustomContent.
                    upload.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, fileUpload.OpenFilePickerAsync));
                    upload.CloseComponent();
                }));
                builder.CloseComponent();
                if (SelectedFiles.ContainsKey(field.Name))
                {
                    builder.OpenComponent<MudText>(73);
                    builder.AddComponentParameter(74, "Typo", Typo.caption);
                    builder.AddComponentParameter(75, "Class", "ml-2");
                    // Shows the chosen file's size as formatted by FormatFileSize, e.g. 2621440
                    // bytes as "2.5 MB".
                    builder.AddAttribute(76, "ChildContent", TextFragment(FormatFileSize(SelectedFiles[field.Name].Size)));
                    builder.CloseComponent();
                }
                break;

            default:
                builder.OpenComponent<MudTextField<string>>(90);
                builder.AddComponentParameter(91, "Label", label);
                builder.AddComponentParameter(92, "Value", GetStringValue(field.Name));
                builder.AddComponentParameter(93, "ValueChanged", EventCallback.Factory.Create<string>(this, v => SetInput(field.Name, v)));
                builder.AddComponentParameter(94, "Required", field.IsRequired);
                builder.AddComponentParameter(95, "Variant", Variant.Outlined);
                builder.AddComponentParameter(96, "Margin", Margin.Dense);
                builder.AddComponentParameter(97, "Placeholder", field.Placeholder);
                builder.CloseComponent();
                break;
        }
    }

    /// <summary>
    /// The order matters: GetCurrentUser must set CurrentUserEmail before LoadData puts it in the
    /// instances query.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await GetCurrentUser();
        await LoadPermissions();
        await LoadData();
    }

    /// <summary>
    /// Takes the identity name as the user's email, then replaces it with the first Email claim if
    /// that claim exists and is not empty; with neither, the email stays an empty string.
    /// </summary>
    private async Task GetCurrentUser()
    {
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        CurrentUserEmail = authState.User?.Identity?.Name ?? "";
        if (authState.User is not null)
        {
            var claim = authState.User.FindFirst(c => c.Type == ClaimTypes.Email);
            if (claim is not null && !string.IsNullOrEmpty(claim.Value))
            {
                CurrentUserEmail = claim.Value;
            }
        }
    }

    private async Task LoadPermissions()
    {
        await Task.CompletedTask;
    }

    private bool HasPermission(string permission)
    {
        return true;
    }

    /// <summary>
    /// Fetches the instance list, then the user directory; the inner try keeps a failed user
    /// request from discarding instances that already loaded, and only logs the failure to the
    /// console.
    /// </summary>
    private async Task LoadData()
    {
        try
        {
            var client = ClientFactory.CreateClient("workflow");
            // The email is escaped before going into the query, so characters such as "+" or "@"
            // reach the server intact.
            Instances = await client.GetFromJsonAsync<List<WorkflowInstanceDto>>("/api/workflow-instances?userEmail=" + Uri.EscapeDataString(CurrentUserEmail));

            try
            {
                var idClient = ClientFactory.CreateClient("identity");
                UserList = await idClient.GetFromJsonAsync<List<UserDto>>("/api/users");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error loading users in workflows list: " + ex.Message);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add("Veri yükleme hatası: " + ex.Message, Severity.Error);
            // Setting an empty list on failure replaces the spinner with the no-data state after
            // the error message.
            Instances = new List<WorkflowInstanceDto>();
        }
    }

    /// <summary>
    /// Stores the typed text (an empty string for a null value) and re-renders so FilteredInstances
    /// applies it.
    /// </summary>
    private void OnSearchChanged(ChangeEventArgs e)
    {
        _searchQuery = e.Value?.ToString() ?? "";
        StateHasChanged();
    }

    /// <summary>
    /// Builds the visible list lazily from Instances in three steps: status tab, then text search,
    /// then sort. For example, with tab "Running", search "inv" and sort by DefinitionName
    /// ascending, only running instances whose name, id, step or assignee text contains "inv" are
    /// returned, ordered by name.
    /// </summary>
    private IEnumerable<WorkflowInstanceDto> FilteredInstances
    {
        get
        {
            if (Instances == null) return Enumerable.Empty<WorkflowInstanceDto>();

            var query = Instances.AsEnumerable();

            if (_selectedTab != "All")
            {
                // The status compare ignores case, so a tab of "Failed" also matches an instance
                // status of "failed".
                query = query.Where(i => i.Status.Equals(_selectedTab, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(_searchQuery))
            {
                // Search is case-insensitive across name, id text, current step and the assignee's
                // display text; because the display text comes from GetAssigneeText, typing a
                // user's first name finds instances assigned by email to that user.
                query = query.Where(i =>
                    (!string.IsNullOrEmpty(i.DefinitionName) && i.DefinitionName.Contains(_searchQuery, StringComparison.OrdinalIgnoreCase)) ||
                    (i.Id.ToString().Contains(_searchQuery, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(i.CurrentStep) && i.CurrentStep.Contains(_searchQuery, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(i.CurrentAssignee) && GetAssigneeText(i.CurrentAssignee).Contains(_searchQuery, StringComparison.OrdinalIgnoreCase))
                );
            }

            // Dynamic Sorting
            if (!string.IsNullOrEmpty(_sortBy))
            {
                // Sorting by CurrentAssignee also uses the display text, so rows are ordered by
                // the shown names rather than raw emails; any other _sortBy value leaves the order
                // as received from the server.
                query = _sortBy switch
                {
                    "DefinitionName" => _sortAscending ? query.OrderBy(i => i.DefinitionName) : query.OrderByDescending(i => i.DefinitionName),
                    "Status" => _sortAscending ? query.OrderBy(i => i.Status) : query.OrderByDescending(i => i.Status),
                    "CurrentStep" => _sortAscending ? query.OrderBy(i => i.CurrentStep) : query.OrderByDescending(i => i.CurrentStep),
                    "CurrentAssignee" => _sortAscending ? query.OrderBy(i => GetAssigneeText(i.CurrentAssignee)) : query.OrderByDescending(i => GetAssigneeText(i.CurrentAssignee)),
                    "StartedAt" => _sortAscending ? query.OrderBy(i => i.StartedAt) : query.OrderByDescending(i => i.StartedAt),
                    _ => query
                };
            }

            return query;
        }
    }

    /// <summary>
    /// Maps the four known statuses to localized text; Running and Completed reuse the counter
    /// labels, and any other status is shown as received.
    /// </summary>
    private string GetStatusText(string status)
    {
        switch (status)
        {
            case "Running": return Loc["WorkflowsList_Running"];
            case "Completed": return Loc["WorkflowsList_Completed"];
            case "Failed": return Loc["WorkflowsList_Status_Failed"];
            case "Suspended": return Loc["WorkflowsList_Status_Suspended"];
            default: return status;
        }
    }

    /// <summary>
    /// Left border colour for cards; unknown statuses get the neutral outline colour.
    /// </summary>
    private string GetStatusBorderClass(string status)
    {
        switch (status)
        {
            case "Running": return "border-l-blue-500";
            case "Completed": return "border-l-success";
            case "Failed": return "border-l-error";
            case "Suspended": return "border-l-warning";
            default: return "border-l-outline-variant";
        }
    }

    /// <summary>
    /// Badge colours for the status pill in both table and cards; unknown statuses get a neutral
    /// surface style.
    /// </summary>
    private string GetStatusClass(string status)
    {
        switch (status)
        {
            case "Running": return "bg-blue-500/10 text-blue-500 border border-blue-500/20";
            case "Completed": return "bg-success/10 text-success border border-success/20";
            case "Failed": return "bg-error/10 text-error border border-error/20";
            case "Suspended": return "bg-warning/10 text-warning border border-warning/20";
            default: return "bg-surface-container-highest text-on-surface-variant border border-outline-variant/20";
        }
    }

    /// <summary>
    /// Turns a raw assignee into display text: empty gives "-", a "role:" prefix gives the
    /// localized role word plus the role name (e.g. "role:Approver" becomes the prefix followed by
    /// "Approver"), a known user gives "Full Name / email", and anything else is returned
    /// unchanged.
    /// </summary>
    private string GetAssigneeText(string? assignee)
    {
        if (string.IsNullOrEmpty(assignee)) return "-";
        if (assignee.StartsWith("role:", StringComparison.OrdinalIgnoreCase))
        {
            // Substring(5) drops exactly the five characters of "role:"; the prefix check ignores
            // case, so "ROLE:" is stripped the same way.
            return $"{Loc["WorkflowsList_RolePrefix"]} {assignee.Substring(5)}";
        }
        if (UserList != null)
        {
            // A user matches when either the email or the user name equals the assignee, ignoring
            // case; the first match in UserList wins.
            var user = UserList.FirstOrDefault(u => u.Email.Equals(assignee, StringComparison.OrdinalIgnoreCase) || u.UserName.Equals(assignee, StringComparison.OrdinalIgnoreCase));
            if (user != null)
            {
                // Trim removes the joining space when one name part is empty, e.g. first name
                // "Ana" and no last name gives "Ana"; when both are empty the user name is used
                // instead.
                string fullName = (user.FirstName + " " + user.LastName).Trim();
                if (string.IsNullOrWhiteSpace(fullName)) fullName = user.UserName;
                return $"{fullName} / {user.Email}";
            }
        }
        return assignee;
    }

    /// <summary>
    /// Clicking the active column flips the direction; clicking a different column switches to it
    /// and starts ascending. For example, with the default StartedAt descending, clicking Status
    /// sorts status A to Z and a second click sorts it Z to A.
    /// </summary>
    private void SortBy(string column)
    {
        if (_sortBy == column)
        {
            _sortAscending = !_sortAscending;
        }
        else
        {
            _sortBy = column;
            _sortAscending = true;
        }
        StateHasChanged();
    }

    /// <summary>
    /// Formats how long ago startedAt was as whole units: under a minute (or a future time) reads
    /// as just now, then minutes, hours and days, each rounded down. A null start gives "-".
    /// </summary>
    private string GetWaitTimeText(DateTime? startedAt)
    {
        if (startedAt == null) return "-";

        // The stored time is treated as UTC
        var utcTime = startedAt.Value.Kind == DateTimeKind.Utc 
            ? startedAt.Value 
            : DateTime.SpecifyKind(startedAt.Value, DateTimeKind.Utc);

        var span = DateTime.UtcNow - utcTime;

        // A start time slightly in the future, for example from clock differences, also reads as
        // just now instead of a negative duration.
        if (span.TotalSeconds < 0) return Loc["WorkflowsList_JustNow"];
        
        if (span.TotalMinutes < 1) 
            return Loc["WorkflowsList_JustNow"];
        
        // For example 45 minutes gives "45" plus the minutes label, while 90 minutes fails this
        // test and becomes "1" plus the hours label at the next step.
        if (span.TotalHours < 1) 
            return $"{Math.Floor(span.TotalMinutes)} {Loc["WorkflowsList_Mins"]}";
        
        if (span.TotalDays < 1) 
            return $"{Math.Floor(span.TotalHours)} {Loc["WorkflowsList_Hours"]}";
        
        // For example 50 hours gives "2" plus the days label.
        return $"{Math.Floor(span.TotalDays)} {Loc["WorkflowsList_Days"]}";
    }

    /// <summary>
    /// Opens the start dialog for a definition: clears the form state and any earlier inputs and
    /// files, then builds FormFields from the definition's JSON graph, preferring its FormFields
    /// and otherwise deriving simple fields from its Variables.
    /// </summary>
    private void PrepareStart(WorkflowDefinitionDto def)
    {
        SelectedDefinition = def;
        RequiredVariables.Clear();
        FormFields.Clear();
        StartInputs.Clear();
        SelectedFiles.Clear();

        try
        {
            // Property names are matched ignoring case, so "formFields" and "FormFields" in the
            // stored JSON both bind.
            var graph = System.Text.Json.JsonSerializer.Deserialize<GraphData>(def.DefinitionJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (graph?.FormFields != null && graph.FormFields.Any())
            {
                // Fields are shown in ascending Order, not in the order they appear in the JSON.
                FormFields = graph.FormFields.OrderBy(f => f.Order).ToList();
            }
            else if (graph?.Variables != null)
            {
                // Each variable becomes a field named and labelled after itself, keeping its type
                // and required flag, with its list position as Order and a new random id.
                FormFields = graph.Variables.Select((v, i) => new FormField
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = v.Name,
                    Label = v.Name,
                    Type = v.Type,
                    IsRequired = v.IsRequired,
                    Order = i
                }).ToList();
                
                RequiredVariables = graph.Variables;
            }
            // The dialog opens even when the graph has neither fields nor variables, and then
            // shows the no-extra-data message.
            IsStartModalOpen = true;
        }
        catch
        {
            // Invalid or null JSON also opens the dialog, with the form lists left empty by the
            // clears above.
            IsStartModalOpen = true;
        }
    }

    /// <summary>
    /// Hides the dialog and drops the selected definition; inputs and files stay in memory until
    /// the next PrepareStart clears them.
    /// </summary>
    private void CancelStart()
    {
        IsStartModalOpen = false;
        SelectedDefinition = null;
    }

    /// <summary>
    /// Reads a stored value back as a number by parsing its text, e.g. a stored 12.5 gives 12.5; a
    /// missing key or text that does not parse gives null, which leaves the numeric field blank.
    /// </summary>
    private double? GetDoubleValue(string name)
    {
        if (StartInputs.TryGetValue(name, out var val) && val != null)
        {
            if (double.TryParse(val.ToString(), out var d)) return d;
        }
        return null;
    }

    /// <summary>
    /// Only a stored bool counts; a missing key or any other type reads as unchecked.
    /// </summary>
    private bool GetBoolValue(string name)
    {
        if (StartInputs.TryGetValue(name, out var val) && val is bool b) return b;
        return false;
    }

    /// <summary>
    /// Only a stored DateTime counts; anything else leaves the date picker empty.
    /// </summary>
    private DateTime? GetDateValue(string name)
    {
        if (StartInputs.TryGetValue(name, out var val) && val is DateTime dt) return dt;
        return null;
    }

    /// <summary>
    /// The time picker shows the time-of-day part of the stored date, or nothing when no date is
    /// stored.
    /// </summary>
    private TimeSpan? GetTimeValue(string name)
    {
        var dt = GetDateValue(name);
        return dt?.TimeOfDay;
    }

    /// <summary>
    /// Replaces the date part while keeping the stored time, e.g. a stored value at 14:30 moved to
    /// another day stays at 14:30; with nothing stored the time comes from DateTime.Today, i.e.
    /// midnight.
    /// </summary>
    private void SetDateInputPart(string name, DateTime? date)
    {
        var current = GetDateValue(name) ?? DateTime.Today;
        // Clearing the date removes the whole value, so any time that was set is dropped with it.
        if (date == null)
        {
            SetInput(name, null);
            return;
        }
        
        var newDt = new DateTime(
            date.Value.Year, 
            date.Value.Month, 
            date.Value.Day, 
            current.Hour, 
            current.Minute, 
            current.Second, 
            current.Millisecond,
            current.Kind);
        
        SetInput(name, newDt);
    }

    /// <summary>
    /// Replaces the time part while keeping the stored date; with no date stored, today's date is
    /// used, so picking only a time already fills the field.
    /// </summary>
    private void SetTimeInputPart(string name, TimeSpan? time)
    {
        var current = GetDateValue(name) ?? DateTime.Today;
        // Clearing the time keeps the date and sets it to midnight rather than removing the value.
        if (time == null)
        {
            var zeroDt = new DateTime(
                current.Year,
                current.Month,
                current.Day,
                0, 0, 0, current.Kind);
            SetInput(name, zeroDt);
            return;
        }
        
        // Milliseconds are dropped here, and the original Kind is kept so the stored value is not
        // relabelled.
        var newDt = new DateTime(
            current.Year, 
            current.Month, 
            current.Day, 
            time.Value.Hours, 
            time.Value.Minutes, 
            time.Value.Seconds, 
            current.Kind);
        
        SetInput(name, newDt);
    }

    /// <summary>
    /// Any stored value is shown as its text, e.g. a stored bool as "True"; a missing key gives an
    /// empty string.
    /// </summary>
    private string GetStringValue(string name)
    {
        if (StartInputs.TryGetValue(name, out var val) && val != null) return val.ToString() ?? "";
        return "";
    }

    /// <summary>
    /// Null removes the key instead of storing null, so the required check in ConfirmStart and
    /// EvaluateCondition both treat a cleared field as not entered.
    /// </summary>
    private void SetInput(string name, object? value)
    {
        if (value == null)
        {
            StartInputs.Remove(name);
        }
        else
        {
            StartInputs[name] = value;
        }
    }

    /// <summary>
    /// Starts the selected workflow: checks required visible fields, posts the inputs, uploads any
    /// chosen files against the new instance id, closes the dialog, waits briefly and reloads the
    /// list.
    /// </summary>
    private async Task ConfirmStart()
    {
        if (SelectedDefinition == null) return;

        // Validate visible and required fields
        foreach (var field in FormFields)
        {
            // Hidden fields are skipped even when marked required, and only the first missing
            // field is reported before returning with the dialog still open.
            if (IsFieldVisible(field) && field.IsRequired && !StartInputs.ContainsKey(field.Name))
            {
                Snackbar.Add(string.Format(Loc["WorkflowsList_RequiredFieldError"].ToString(), field.Label ?? field.Name), Severity.Warning);
                return;
            }
        }

        try
        {
            // StartInputs is sent as it is, so file fields carry their "file:" marker string as
            // the input value.
            var request = new StartWorkflowRequest
            {
                DefinitionId = SelectedDefinition.Id,
                Inputs = StartInputs
            };

            var client = ClientFactory.CreateClient("workflow");
            // Any status outside the success range shows the response body as the error text
            // below, and the dialog stays open.
            var response = await client.PostAsJsonAsync("/api/workflow-execution/start", request);
            if (response.IsSuccessStatusCode)
            {
                // Upload pending files after the instance is created
                try
                {
                    var jsonStr = await response.Content.ReadAsStringAsync();
                    using var doc = System.Text.Json.JsonDocument.Parse(jsonStr);
                    System.Text.Json.JsonElement idElem;
                    // The new id is accepted under either camelCase or PascalCase, since the
                    // response's property casing may follow either convention.
                    if (doc.RootElement.TryGetProperty("instanceId", out idElem) || doc.RootElement.TryGetProperty("InstanceId", out idElem))
                    {
                        // An empty or non-Guid id throws here and lands in the surrounding catch,
                        // so files are not uploaded in that case.
                        var instId = Guid.Parse(idElem.GetString() ?? "");
                        if (SelectedFiles.Any())
                        {
                            await UploadFilesForInstance(instId);
                        }
                    }
                }
                catch { }

                // Closing and clearing the selection before the reload means a second click on
                // Start cannot resend the same request with this definition.
                CancelStart();
                // Wait shortly so async instance creation completes in db
                await Task.Delay(500);
                await LoadData();
                Snackbar.Add(Loc["WorkflowsList_StartSuccess"], Severity.Success);
            }
            else
            {
                // The raw response body is inserted into the localized error template.
                var err = await response.Content.ReadAsStringAsync();
                Snackbar.Add(string.Format(Loc["WorkflowsList_StartError"].ToString(), err), Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add(string.Format(Loc["Common_UnexpectedError"].ToString(), ex.Message), Severity.Error);
        }
    }

    /// <summary>
    /// Resumes a waiting instance with Approved set to true, then reloads the list on success;
    /// failures only show a message.
    /// </summary>
    private async Task ResumeWorkflow(Guid instanceId)
    {
        try
        {
            var request = new ResumeWorkflowRequest
            {
                InstanceId = instanceId,
                Approved = true
            };
            var client = ClientFactory.CreateClient("workflow");
            var response = await client.PostAsJsonAsync("/api/workflow-instances/resume", request);
            if (response.IsSuccessStatusCode)
            {
                await LoadData();
                Snackbar.Add(Loc["WorkflowsList_ResumeSuccess"], Severity.Success);
            }
            else
            {
                Snackbar.Add(Loc["WorkflowsList_ResumeError"], Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add(string.Format(Loc["Common_UnexpectedError"].ToString(), ex.Message), Severity.Error);
        }
    }

    /// <summary>
    /// Keeps the picked file for later upload and records a "file:" marker for the field; files
    /// over the limit are rejected with a warning and leave any earlier pick for that field in
    /// place.
    /// </summary>
    private void OnFileSelected(string fieldName, IBrowserFile file)
    {
        if (file != null)
        {
            // The limit is 10 * 1024 * 1024 = 10485760 bytes, the same cap UploadFilesForInstance
            // passes to OpenReadStream.
            if (file.Size > 10 * 1024 * 1024)
            {
                Snackbar.Add(Loc["WorkflowsList_FileSizeError"], Severity.Warning);
                return;
            }
            SelectedFiles[fieldName] = file;
            // Store filename so validation requirements pass in start dialogue
            StartInputs[fieldName] = "file:" + file.Name;
        }
    }

    /// <summary>
    /// Picks the unit by size with one decimal, e.g. 500 gives "500 B", 1536 gives "1.5 KB" and
    /// 5242880 gives "5.0 MB".
    /// </summary>
    private string FormatFileSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1048576) return $"{(bytes / 1024.0):F1} KB";
        return $"{(bytes / 1048576.0):F1} MB";
    }

    /// <summary>
    /// Uploads each selected file as its own multipart request to the instance's attachment
    /// endpoint; a failure on one file shows an error and moves on to the next, and the selection
    /// is cleared once all have been tried.
    /// </summary>
    private async Task UploadFilesForInstance(Guid instanceId)
    {
        foreach (var selection in SelectedFiles)
        {
            try
            {
                var file = selection.Value;
                var client = ClientFactory.CreateClient("workflow");
                using var content = new MultipartFormDataContent();
                // OpenReadStream throws when the file is larger than the given cap, which the
                // catch below reports for that file only.
                var fileContent = new StreamContent(file.OpenReadStream(10 * 1024 * 1024)); // 10 MB max
                // Files the browser reports without a content type are sent as
                // application/octet-stream.
                fileContent.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType);

                // The part is named "file" and carries the original file name; disposing the
                // multipart content also disposes this stream content.
                content.Add(fileContent, "file", file.Name);
                // uploadedBy is the escaped current user email, empty when none was found.
                using var response = await client.PostAsync($"/api/attachments/instance/{instanceId}?uploadedBy={Uri.EscapeDataString(CurrentUserEmail)}", content);
                if (!response.IsSuccessStatusCode)
                    Snackbar.Add(string.Format(Loc["WorkflowsList_FileUploadError"].ToString(), file.Name, await response.Content.ReadAsStringAsync()), Severity.Error);
            }
            catch (Exception fileEx)
            {
                Console.WriteLine("File upload error: " + fileEx.Message);
                Snackbar.Add(string.Format(Loc["WorkflowsList_FileUploadError"].ToString(), selection.Value.Name, fileEx.Message), Severity.Error);
            }
        }
        SelectedFiles.Clear();
    }

    /// <summary>
    /// A field with no VisibleWhen is always shown; otherwise its condition decides.
    /// </summary>
    private bool IsFieldVisible(FormField field)
    {
        if (string.IsNullOrWhiteSpace(field.VisibleWhen)) return true;
        return EvaluateCondition(field.VisibleWhen);
    }

    /// <summary>
    /// Evaluates a one-operator condition such as Status == "Approved" or Amount &gt;= 1000 against
    /// StartInputs: the left side names an input and the right side is the literal to compare with.
    /// Equality compares text ignoring case, and the ordering operators compare as numbers.
    /// </summary>
    private bool EvaluateCondition(string condition)
    {
        try
        {
            // At any position the separators are tried in array order, so ">=" and "<=" are
            // matched whole before ">" or "<"; e.g. "Amount>=1000" splits into "Amount" and
            // "1000".
            var parts = condition.Split(new string[] { "==", "!=", ">=", "<=", ">", "<" }, StringSplitOptions.TrimEntries);
            // A condition with no operator, or with more than one, is not understood and leaves
            // the field visible.
            if (parts.Length != 2) return true;
            
            var varName = parts[0].Trim();
            // Surrounding quotes are stripped, so Status == "Approved" and Status == 'Approved'
            // both compare with Approved.
            var expectedValue = parts[1].Trim().Trim('"', '\'');
            
            if (!StartInputs.TryGetValue(varName, out var val))
            {
                // Variable hasn't been entered or doesn't exist: hide the dependent field.
                return false;
            }

            // The stored value is compared by its text, so a Boolean input reads as "True" or
            // "False" and a number as its formatted digits.
            var actualStr = val?.ToString() ?? "";

            // Operators are checked on the whole condition in this order so that ">=" is not read
            // as ">"; e.g. "Total>=5" contains ">" as well, but the ">=" branch runs first.
            if (condition.Contains("=="))
            {
                return actualStr.Equals(expectedValue, StringComparison.OrdinalIgnoreCase);
            }
            else if (condition.Contains("!="))
            {
                return !actualStr.Equals(expectedValue, StringComparison.OrdinalIgnoreCase);
            }
            else if (condition.Contains(">="))
            {
                // For example a stored 1200 with "Amount >= 1000" parses both sides and returns
                // true; if either side does not parse as a number the code falls through to the
                // bool check below.
                if (double.TryParse(actualStr, out var a) && double.TryParse(expectedValue, out var b)) return a >= b;
            }
            else if (condition.Contains("<="))
            {
                if (double.TryParse(actualStr, out var a) && double.TryParse(expectedValue, out var b)) return a <= b;
            }
            else if (condition.Contains(">"))
            {
                if (double.TryParse(actualStr, out var a) && double.TryParse(expectedValue, out var b)) return a > b;
            }
            else if (condition.Contains("<"))
            {
                if (double.TryParse(actualStr, out var a) && double.TryParse(expectedValue, out var b)) return a < b;
            }
            
            // When a numeric comparison cannot parse, a stored bool decides the result by its own
            // value; any other value leaves the field visible.
            if (val is bool boolValue) return boolValue;

            return true;
        }
        catch
        {
            // Any exception while evaluating also leaves the field visible.
            return true;
        }
    }
}
