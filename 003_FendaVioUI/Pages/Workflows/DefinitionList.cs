/*
 * Shows a signed-in user's workflow definitions as a searchable, filterable list. The page loads
 * the user, then that user's permission names, then every definition from the "workflow" API, and
 * groups the definitions by root so each template shows its newest version and keeps the older
 * ones as history. The markup is built by hand in BuildRenderTree. Statistic cards, tab buttons
 * and a search box sit above two layouts of the same filtered groups: a desktop table and mobile
 * cards. The switch and action buttons open a confirmation dialog first, then call the API and
 * either reload the data or update the row in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Resources;
using FendaVio.UI.Dialogs;

namespace FendaVio.UI.Pages.Workflows;

/// <summary>
/// Reached only by authorized users at the route below. All markup comes from the hand-written
/// BuildRenderTree override rather than a template. Each element's sequence number is a literal
/// constant so the renderer can match elements between renders.
/// </summary>
[Authorize]
[Route("/workflows/definitions")]
public class DefinitionList : ComponentBase
{
    /// <summary>
    /// Each injected service is set by the framework before initialization runs, so the null!
    /// initializers are never read. Loc turns resource keys into the text shown on the page.
    /// </summary>
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    /// <summary>
    /// Two named clients are used: "identity" for the permission lookup and "workflow" for every
    /// definition call.
    /// </summary>
    [Inject] private IHttpClientFactory ClientFactory { get; set; } = null!;

    /// <summary>
    /// Holds permission names from the identity API. It stays empty until LoadPermissions succeeds,
    /// and while it is empty every Create, Edit and Delete control is hidden. LoadPermissions
    /// replaces the whole set, never merges into it.
    /// </summary>
    private HashSet<string> UserPermissions = new();
    /// <summary>
    /// Starts as the identity name and is overwritten by an email claim if one exists.
    /// LoadPermissions sends it in the query string, so it must be set before that call.
    /// </summary>
    private string CurrentUserEmail = "";

    /// <summary>
    /// Null means the first load has not finished, and both layouts show a spinner. An empty list
    /// means the load finished with no data or failed, and the layouts show the "no data" message.
    /// </summary>
    private List<WorkflowGroup>? WorkflowGroups;
    private string _searchQuery = "";
    /// <summary>
    /// The tab buttons set this to "All", "Active" or "Passive". FilteredGroups filters only on the
    /// last two, so any other value shows every group.
    /// </summary>
    private string _selectedTab = "All";

    /// <summary>
    /// These class and markup strings are shared by both layouts and by the helper builders, so a
    /// style change here applies everywhere it is used.
    /// </summary>
    private const string StatCardClass = "p-5 rounded-2xl bg-surface-container-low dark:bg-white/5 border border-outline-variant/10 shadow-sm hover:shadow-md hover:scale-[1.01] transition-all duration-300 flex flex-col sm:flex-row items-start sm:items-center gap-3 sm:gap-4";
    private const string InactiveTabClass = "text-on-surface-variant hover:bg-surface-container-high dark:hover:bg-white/5";
    /// <summary>
    /// The trailing space matters because BuildStatusSwitch appends the on or off classes directly
    /// after this string.
    /// </summary>
    private const string SwitchTrackClass = "w-9 h-5 bg-surface-container-highest dark:bg-white/10 peer-focus:outline-none rounded-full transition-all duration-300 relative border border-outline-variant/10 after:content-[''] after:absolute after:top-[2px] after:left-[2px] after:bg-white after:border-gray-300 after:border after:rounded-full after:h-3.5 after:w-3.5 after:transition-all dark:after:border-none ";
    /// <summary>
    /// Raw markup used for the loading row in both layouts, next to a localized loading label.
    /// </summary>
    private const string LoadingSpinnerMarkup = "<div class=\"w-6 h-6 border-2 border-primary border-t-transparent rounded-full animate-spin\"></div>";
    private const string NoDataIconMarkup = "<span class=\"material-symbols-outlined text-3xl mb-2 block\">search_off</span>";

    /// <summary>
    /// One template in the list: its newest version plus the older versions that share the same
    /// root id. LoadData builds these groups.
    /// </summary>
    public class WorkflowGroup
    {
        /// <summary>
        /// The highest-Version definition of the group. The stat cards, the filters, the switch and
        /// the action buttons all act on this one.
        /// </summary>
        public WorkflowDefinitionDto Latest { get; set; } = new();
        /// <summary>
        /// Older versions in descending Version order, never including Latest. An empty list hides
        /// the expand control.
        /// </summary>
        public List<WorkflowDefinitionDto> History { get; set; } = new();
        /// <summary>
        /// Whether the past-versions block is open. It lives on the group object, so each LoadData
        /// rebuild resets every group to closed.
        /// </summary>
        public bool ShowDetails { get; set; }
    }

    /// <summary>
    /// Builds the page from top to bottom: title, header, statistics, tabs with search, then both
    /// layouts. Helper builders wrap their output in regions, so their internal sequence numbers
    /// start at 0 without clashing with the numbers used here.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The page title's content is a nested fragment, so it gets its own sequence number inside
        // that fragment.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, Loc["Page_WorkflowsDefs_Title"])));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "space-y-6 pb-20");

        // Header
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "flex flex-col md:flex-row md:items-end justify-between gap-4");
        builder.OpenElement(7, "div");
        builder.OpenElement(8, "h1");
        builder.AddAttribute(9, "class", "font-headline text-3xl font-bold text-on-surface tracking-tight");
        builder.AddContent(10, Loc["WorkflowsDefs_Header"]);
        builder.CloseElement();
        builder.OpenElement(11, "p");
        builder.AddAttribute(12, "class", "text-sm text-on-surface-variant mt-1 font-medium");
        builder.AddContent(13, Loc["WorkflowsDefs_Desc"]);
        builder.CloseElement();
        builder.CloseElement();
        // The "new design" link appears only for users holding the exact Create permission name.
        // Until permissions load, it is absent.
        if (HasPermission("Permissions.Workflows.Create"))
        {
            builder.OpenElement(14, "a");
            builder.AddAttribute(15, "href", "workflows/design");
            builder.AddAttribute(16, "class", "px-4 py-2.5 bg-primary text-on-primary rounded-xl text-xs font-bold flex items-center shadow-sm hover:brightness-115 active:scale-95 transition-all");
            builder.AddMarkupContent(17, "<span class=\"material-symbols-outlined mr-2 text-[16px]\">add</span>\n                ");
            builder.AddContent(18, Loc["Btn_NewWorkflowDesign"]);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Statistics
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "grid grid-cols-2 lg:grid-cols-4 gap-4");
        // Each card shows 0 while WorkflowGroups is null. Active and passive are judged by each
        // group's Latest only, so active plus passive always equals the total.
        BuildStatCard(builder, 21, "bg-primary/10 text-primary", "schema", "WorkflowsDefs_TotalTemplates", WorkflowGroups?.Count ?? 0);
        BuildStatCard(builder, 22, "bg-success/10 text-success", "check_circle", "WorkflowsDefs_Active", WorkflowGroups?.Count(g => g.Latest.IsActive) ?? 0);
        BuildStatCard(builder, 23, "bg-error/10 text-error", "cancel", "WorkflowsDefs_Passive", WorkflowGroups?.Count(g => !g.Latest.IsActive) ?? 0);
        // History leaves out Latest, so each group adds one. Example: a group at v3 with v2 and v1
        // in History counts 2 + 1 = 3 versions.
        BuildStatCard(builder, 24, "bg-secondary/10 text-secondary", "history", "WorkflowsDefs_TotalVersions", WorkflowGroups?.Sum(g => g.History.Count + 1) ?? 0);
        builder.CloseElement();

        // Tabs and search
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "flex flex-col lg:flex-row gap-4 justify-between items-stretch lg:items-center");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "flex items-center gap-1.5 p-1 bg-surface-container-low dark:bg-white/5 border border-outline-variant/10 rounded-xl max-w-full overflow-x-auto hide-scrollbar shrink-0");
        // The three tabs only change _selectedTab. Filtering happens later, when FilteredGroups is
        // read during the next render.
        BuildTabButton(builder, 29, "All", "bg-primary text-on-primary shadow-sm", "WorkflowsDefs_All");
        BuildTabButton(builder, 30, "Active", "bg-success text-white shadow-sm", "WorkflowsDefs_Active");
        BuildTabButton(builder, 31, "Passive", "bg-error text-white shadow-sm", "WorkflowsDefs_Passive");
        builder.CloseElement();

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "relative flex-1 lg:max-w-xs");
        builder.AddMarkupContent(34, "<span class=\"material-symbols-outlined absolute left-3.5 top-1/2 -translate-y-1/2 text-on-surface-variant/40 text-sm shrink-0\">search</span>");
        builder.OpenElement(35, "input");
        builder.AddAttribute(36, "class", "w-full bg-surface-container-low dark:bg-white/5 text-on-surface border border-outline-variant/10 focus:ring-2 focus:ring-primary/20 pl-10 pr-4 py-2.5 text-xs transition-all rounded-xl placeholder:text-on-surface-variant/40");
        builder.AddAttribute(37, "placeholder", Loc["WorkflowsDefs_SearchPlaceholder"]);
        builder.AddAttribute(38, "type", "text");
        // The value is written from _searchQuery on each render. OnSearchChanged keeps that field
        // current on every keystroke, so the box and the filter stay in step.
        builder.AddAttribute(39, "value", _searchQuery);
        // Runs on every input event, not only on blur, so the list narrows while the user types.
        builder.AddAttribute(40, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearchChanged));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Both layouts are always rendered. The CSS classes "hidden md:block" and "block
        // md:hidden" show one of them depending on screen width.
        BuildDesktopTable(builder, 41);
        BuildMobileCards(builder, 42);

        builder.CloseElement();
    }

    /// <summary>
    /// Renders one statistic tile inside its own region, starting local sequence numbers at 0. The
    /// icon color class and the icon name come from the call sites and are placed straight into raw
    /// markup.
    /// </summary>
    private void BuildStatCard(RenderTreeBuilder builder, int sequence, string iconColorClass, string icon, string labelKey, int value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", StatCardClass);
        builder.AddMarkupContent(2, $"<div class=\"w-10 h-10 rounded-xl flex items-center justify-center {iconColorClass} shrink-0\"><span class=\"material-symbols-outlined text-xl\">{icon}</span></div>");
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
        builder.CloseRegion();
    }

    /// <summary>
    /// One tab button. The lambda captures this button's tab value, and because the callback is
    /// created with this component as receiver, the page re-renders after a click and shows the new
    /// selection and filter.
    /// </summary>
    private void BuildTabButton(RenderTreeBuilder builder, int sequence, string tab, string selectedClass, string labelKey)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _selectedTab = tab));
        // The highlight class is chosen by exact string comparison with the current tab, so only
        // one button looks selected at a time.
        builder.AddAttribute(2, "class", "px-4 py-2 rounded-lg text-xs font-bold transition-all " + (_selectedTab == tab ? selectedClass : InactiveTabClass));
        builder.AddContent(3, Loc[labelKey]);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// A clickable switch showing whether a definition is active. The click does not change
    /// anything directly; it opens ToggleActive's confirmation, and only a successful call changes
    /// IsActive.
    /// </summary>
    private void BuildStatusSwitch(RenderTreeBuilder builder, int sequence, WorkflowDefinitionDto definition, string containerClass)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", containerClass);
        // ToggleActive returns a Task, and the callback awaits it before re-rendering, so the
        // switch shows the new state after the dialog and API call finish.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleActive(definition)));
        builder.OpenElement(3, "div");
        // The knob position and colors come from IsActive at render time. Example: an active
        // definition gets "after:translate-x-full", which moves the knob to the right.
        builder.AddAttribute(4, "class", SwitchTrackClass + (definition.IsActive ? "bg-success/20 dark:bg-success/30 after:translate-x-full after:bg-success" : "after:bg-on-surface-variant/40"));
        builder.CloseElement();
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "ml-2 text-xs font-semibold " + (definition.IsActive ? "text-success" : "text-on-surface-variant/60"));
        builder.AddContent(7, definition.IsActive ? Loc["WorkflowsDefs_Active"] : Loc["WorkflowsDefs_Passive"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders the copy, edit and delete controls for one definition. The caller supplies the
    /// classes so the table and the cards can size them differently. Each control depends on its
    /// own permission, so a user may see any subset, or none.
    /// </summary>
    private void BuildActionButtons(RenderTreeBuilder builder, int sequence, WorkflowDefinitionDto definition, string containerClass, string copyClass, string editClass, string deleteClass)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", containerClass);
        // The copy button needs the Create permission because it posts a new version rather than
        // changing this one.
        if (HasPermission("Permissions.Workflows.Create"))
        {
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "class", copyClass);
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CreateNewVersion(definition)));
            builder.AddAttribute(5, "title", Loc["WorkflowsDefs_CloneVersion"]);
            builder.AddMarkupContent(6, "<span class=\"material-symbols-outlined text-[16px]\">file_copy</span>");
            builder.CloseElement();
        }
        if (HasPermission("Permissions.Workflows.Edit"))
        {
            builder.OpenElement(7, "a");
            builder.AddAttribute(8, "class", editClass);
            // Edit is a plain link to the designer for this definition's id, so the designer page
            // handles the navigation itself.
            builder.AddAttribute(9, "href", $"/workflows/design/{definition.Id}");
            builder.AddAttribute(10, "title", Loc["WorkflowsDefs_DesignEdit"]);
            builder.AddMarkupContent(11, "<span class=\"material-symbols-outlined text-[16px]\">edit</span>");
            builder.CloseElement();
        }
        if (HasPermission("Permissions.Workflows.Delete"))
        {
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "class", deleteClass);
            // Only the given definition's id is sent for deletion; in both layouts that is the
            // group's Latest.
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteWorkflow(definition.Id)));
            builder.AddAttribute(15, "title", Loc["Btn_Delete"]);
            builder.AddMarkupContent(16, "<span class=\"material-symbols-outlined text-[16px]\">delete</span>");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Desktop table: an expand column, five data columns and an actions column. Under each group's
    /// main row it can add a second row holding a nested past-versions table. Its body shows a
    /// loading row, a no-data row or the filtered rows.
    /// </summary>
    private void BuildDesktopTable(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "hidden md:block bg-surface-container-low dark:bg-white/5 rounded-2xl border border-outline-variant/10 shadow-[0_8px_30px_rgb(0,0,0,0.02)] overflow-hidden");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "overflow-x-auto");
        builder.OpenElement(4, "table");
        builder.AddAttribute(5, "class", "w-full text-left border-collapse");

        builder.OpenElement(6, "thead");
        builder.OpenElement(7, "tr");
        builder.AddAttribute(8, "class", "text-on-surface-variant text-[10px] font-bold uppercase tracking-widest border-b border-outline-variant/10 bg-surface-container-low/50");
        builder.AddMarkupContent(9, "<th class=\"w-[50px] px-6 py-4\"></th>");
        // Five headers here, plus the blank expand column and the actions column, make seven
        // columns. This is why the full-width rows below use colspan 7.
        var headerKeys = new[] { "WorkflowsDefs_Col_Template", "WorkflowsDefs_Col_Desc", "WorkflowsDefs_Col_LastVersion", "WorkflowsDefs_Col_Status", "WorkflowsDefs_Col_CreatedAt" };
        foreach (var key in headerKeys)
        {
            builder.OpenElement(10, "th");
            builder.AddAttribute(11, "class", "px-6 py-4");
            builder.AddContent(12, Loc[key]);
            builder.CloseElement();
        }
        builder.OpenElement(13, "th");
        builder.AddAttribute(14, "class", "px-6 py-4 text-right");
        builder.AddContent(15, Loc["WorkflowsDefs_Col_Actions"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(16, "tbody");
        builder.AddAttribute(17, "class", "divide-y divide-outline-variant/5");
        // Checked before FilteredGroups because a null list means loading, while an empty filter
        // result means nothing matched.
        if (WorkflowGroups == null)
        {
            builder.OpenElement(18, "tr");
            builder.OpenElement(19, "td");
            // Spans all seven columns so the spinner is centered across the table.
            builder.AddAttribute(20, "colspan", "7");
            builder.AddAttribute(21, "class", "px-6 py-12 text-center");
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "flex flex-col items-center gap-2 opacity-60");
            builder.AddMarkupContent(24, LoadingSpinnerMarkup);
            builder.OpenElement(25, "span");
            builder.AddAttribute(26, "class", "text-xs font-semibold");
            builder.AddContent(27, Loc["Common_LoadingData"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (!FilteredGroups.Any())
        {
            // Shown when data exists but the tab and search filters leave no groups, or when the
            // load returned no groups at all.
            builder.OpenElement(28, "tr");
            builder.OpenElement(29, "td");
            builder.AddAttribute(30, "colspan", "7");
            builder.AddAttribute(31, "class", "px-6 py-12 text-center text-on-surface-variant opacity-60");
            builder.AddMarkupContent(32, NoDataIconMarkup);
            builder.OpenElement(33, "p");
            builder.AddAttribute(34, "class", "text-xs font-bold");
            builder.AddContent(35, Loc["WorkflowsDefs_NoData"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // FilteredGroups is a deferred query, so reading it here runs the tab and search
            // filters again. The Any check above has already run them once for this render.
            foreach (var group in FilteredGroups)
            {
                builder.OpenElement(36, "tr");
                builder.AddAttribute(37, "class", "hover:bg-surface-container-lowest/30 dark:hover:bg-white/2 transition-all duration-300 group");

                builder.OpenElement(38, "td");
                builder.AddAttribute(39, "class", "px-6 py-4 text-center");
                // The expand button appears only when older versions exist. Without history the
                // cell stays empty but keeps the column aligned.
                if (group.History.Any())
                {
                    builder.OpenElement(40, "button");
                    builder.AddAttribute(41, "class", "w-7 h-7 rounded-lg hover:bg-surface-container-highest dark:hover:bg-white/5 flex items-center justify-center transition-colors text-on-surface-variant/70");
                    // Flips the flag on the group object itself, and the callback's re-render then
                    // adds or removes the detail row below.
                    builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => group.ShowDetails = !group.ShowDetails));
                    builder.OpenElement(43, "span");
                    // The arrow turns 180 degrees while the details are open.
                    builder.AddAttribute(44, "class", "material-symbols-outlined text-base transform transition-transform duration-200 " + (group.ShowDetails ? "rotate-180" : ""));
                    builder.AddContent(45, "keyboard_arrow_down");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(46, "td");
                builder.AddAttribute(47, "class", "px-6 py-4");
                builder.OpenElement(48, "span");
                builder.AddAttribute(49, "class", "text-sm font-bold text-on-surface group-hover:text-primary transition-colors");
                builder.AddContent(50, group.Latest.Name);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(51, "td");
                builder.AddAttribute(52, "class", "px-6 py-4");
                builder.OpenElement(53, "span");
                builder.AddAttribute(54, "class", "text-xs font-semibold text-on-surface-variant opacity-75 max-w-[200px] truncate block");
                builder.AddContent(55, group.Latest.Description);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(56, "td");
                builder.AddAttribute(57, "class", "px-6 py-4");
                builder.OpenElement(58, "span");
                builder.AddAttribute(59, "class", "inline-flex items-center px-2 py-0.5 rounded-full text-[9px] font-bold uppercase tracking-wider bg-primary/10 text-primary border border-primary/20");
                builder.AddContent(60, "v");
                // Adds a "v" prefix to the version's text form. Example: version 4 shows as "v4".
                builder.AddContent(61, group.Latest.Version);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(62, "td");
                builder.AddAttribute(63, "class", "px-6 py-4");
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "flex items-center");
                // The status switch always acts on the group's Latest, never on a history entry.
                BuildStatusSwitch(builder, 66, group.Latest, "relative inline-flex items-center cursor-pointer group");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(67, "td");
                builder.AddAttribute(68, "class", "px-6 py-4");
                builder.OpenElement(69, "span");
                builder.AddAttribute(70, "class", "text-xs font-semibold text-on-surface-variant opacity-75");
                // Converts CreatedAt to local time and uses the "g" short date and time pattern of
                // the current culture.
                builder.AddContent(71, group.Latest.CreatedAt.ToLocalTime().ToString("g"));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(72, "td");
                builder.AddAttribute(73, "class", "px-6 py-4 text-right");
                // The table passes compact 7×7 classes with hover scaling. The mobile cards pass
                // larger buttons.
                BuildActionButtons(builder, 74, group.Latest,
                    "flex items-center justify-end gap-1",
                    "w-7 h-7 rounded-xl hover:bg-surface-container-highest dark:hover:bg-white/5 flex items-center justify-center transition-all text-secondary hover:scale-105 active:scale-95",
                    "w-7 h-7 rounded-xl hover:bg-surface-container-highest dark:hover:bg-white/5 flex items-center justify-center transition-all text-primary hover:scale-105 active:scale-95",
                    "w-7 h-7 rounded-xl hover:bg-error/10 flex items-center justify-center transition-all text-error hover:scale-105 active:scale-95");
                builder.CloseElement();
                builder.CloseElement();

                // Both conditions are checked, so a ShowDetails flag left on a group without
                // history renders nothing.
                if (group.ShowDetails && group.History.Any())
                {
                    builder.OpenElement(75, "tr");
                    builder.AddAttribute(76, "class", "bg-surface-container-lowest/30 dark:bg-white/1");
                    builder.OpenElement(77, "td");
                    // Colspan 7 lets the nested panel span the whole parent row under every
                    // column.
                    builder.AddAttribute(78, "colspan", "7");
                    builder.AddAttribute(79, "class", "px-6 py-4");
                    builder.OpenElement(80, "div");
                    builder.AddAttribute(81, "class", "p-5 rounded-2xl bg-surface-container-high dark:bg-white/3 border border-outline-variant/10 shadow-inner");
                    builder.OpenElement(82, "div");
                    builder.AddAttribute(83, "class", "flex items-center gap-2 mb-4");
                    builder.AddMarkupContent(84, "<span class=\"material-symbols-outlined text-secondary text-base\">history</span>");
                    builder.OpenElement(85, "h4");
                    builder.AddAttribute(86, "class", "text-[10px] font-bold text-on-surface uppercase tracking-wider");
                    builder.AddContent(87, Loc["WorkflowsDefs_PastVersions"]);
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(88, "div");
                    builder.AddAttribute(89, "class", "overflow-hidden rounded-xl border border-outline-variant/10 bg-surface-container-lowest/50");
                    builder.OpenElement(90, "table");
                    builder.AddAttribute(91, "class", "w-full text-left border-collapse text-xs");
                    builder.OpenElement(92, "thead");
                    builder.OpenElement(93, "tr");
                    builder.AddAttribute(94, "class", "text-on-surface-variant text-[9px] font-bold uppercase tracking-widest border-b border-outline-variant/10 bg-surface-container-high/50");
                    // The nested table has three data columns plus a right-aligned action column,
                    // matching the four cells of each history row.
                    var historyHeaderKeys = new[] { "WorkflowsDefs_Col_Version", "WorkflowsDefs_Col_CreatedAt", "WorkflowsDefs_Col_Desc" };
                    foreach (var key in historyHeaderKeys)
                    {
                        builder.OpenElement(95, "th");
                        builder.AddAttribute(96, "class", "px-4 py-2.5");
                        builder.AddContent(97, Loc[key]);
                        builder.CloseElement();
                    }
                    builder.OpenElement(98, "th");
                    builder.AddAttribute(99, "class", "px-4 py-2.5 text-right");
                    builder.AddContent(100, Loc["WorkflowsDefs_Col_Action"]);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(101, "tbody");
                    builder.AddAttribute(102, "class", "divide-y divide-outline-variant/5");
                    // History is already sorted newest first by LoadData, so the rows appear from
                    // the most recent older version down.
                    foreach (var version in group.History)
                    {
                        builder.OpenElement(103, "tr");
                        builder.AddAttribute(104, "class", "hover:bg-surface-container-lowest/30 transition-colors");
                        builder.OpenElement(105, "td");
                        builder.AddAttribute(106, "class", "px-4 py-2 font-bold");
                        builder.AddContent(107, "v");
                        builder.AddContent(108, version.Version);
                        builder.CloseElement();
                        builder.OpenElement(109, "td");
                        builder.AddAttribute(110, "class", "px-4 py-2 text-on-surface-variant");
                        builder.AddContent(111, version.CreatedAt.ToLocalTime().ToString("g"));
                        builder.CloseElement();
                        builder.OpenElement(112, "td");
                        builder.AddAttribute(113, "class", "px-4 py-2 text-on-surface-variant");
                        builder.AddContent(114, version.Description);
                        builder.CloseElement();
                        builder.OpenElement(115, "td");
                        builder.AddAttribute(116, "class", "px-4 py-2 text-right");
                        builder.OpenElement(117, "a");
                        builder.AddAttribute(118, "class", "px-3 py-1.5 bg-surface-container-lowest dark:bg-white/5 text-on-surface border border-outline-variant hover:bg-surface-container-low rounded-lg text-[10px] font-bold transition-all inline-flex items-center gap-1 hover:scale-105 duration-200");
                        // Past versions open in the same designer route with readonly=true. They
                        // have no edit, copy, delete or status controls in this list.
                        builder.AddAttribute(119, "href", $"/workflows/design/{version.Id}?readonly=true");
                        builder.AddMarkupContent(120, "<span class=\"material-symbols-outlined text-[13px]\">visibility</span>\n                                                                        ");
                        builder.AddContent(121, Loc["WorkflowsDefs_View"]);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
        }
        // Closes tbody, table, the scroll wrapper and the outer card, in that order, before the
        // region ends.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Mobile layout with the same three states as the table: loading, no data, or one card per
    /// filtered group. Each card shows name, id, version, description, status switch, creation
    /// time, a history toggle and the actions, with an optional past-versions panel inside the
    /// card.
    /// </summary>
    private void BuildMobileCards(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "block md:hidden space-y-4");
        // Same null-versus-empty rule as the table: null shows the spinner, and an empty filter
        // result shows the no-data panel.
        if (WorkflowGroups == null)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "p-12 text-center bg-surface-container-low dark:bg-white/5 rounded-2xl border border-outline-variant/10");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "flex flex-col items-center gap-2 opacity-60");
            builder.AddMarkupContent(6, LoadingSpinnerMarkup);
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "text-xs font-semibold");
            builder.AddContent(9, Loc["Common_LoadingData"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (!FilteredGroups.Any())
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "p-12 text-center bg-surface-container-low dark:bg-white/5 rounded-2xl border border-outline-variant/10 text-on-surface-variant opacity-60");
            builder.AddMarkupContent(12, NoDataIconMarkup);
            builder.OpenElement(13, "p");
            builder.AddAttribute(14, "class", "text-xs font-bold");
            builder.AddContent(15, Loc["WorkflowsDefs_NoData"]);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            foreach (var group in FilteredGroups)
            {
                builder.OpenElement(16, "div");
                // The left border color follows the Latest's IsActive, so toggling it changes the
                // card's edge after the re-render.
                builder.AddAttribute(17, "class", "p-5 rounded-2xl bg-surface-container-low dark:bg-white/5 border-l-4 " + (group.Latest.IsActive ? "border-l-success" : "border-l-error") + " border-r border-t border-b border-outline-variant/10 shadow-sm relative overflow-hidden transition-all hover:scale-[1.01]");

                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "flex justify-between items-start gap-4 mb-3");
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "min-w-0 flex-1");
                builder.OpenElement(22, "h4");
                builder.AddAttribute(23, "class", "font-bold text-sm text-on-surface truncate");
                builder.AddContent(24, group.Latest.Name);
                builder.CloseElement();
                builder.OpenElement(25, "span");
                builder.AddAttribute(26, "class", "text-[9px] font-semibold text-on-surface-variant opacity-50 block mt-0.5");
                builder.AddContent(27, "ID: ");
                // Unlike the table, the card shows the Latest's id next to the name.
                builder.AddContent(28, group.Latest.Id);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(29, "span");
                builder.AddAttribute(30, "class", "inline-flex items-center px-2 py-0.5 rounded-full text-[9px] font-bold bg-primary/10 text-primary border border-primary/20");
                builder.AddContent(31, "v");
                builder.AddContent(32, group.Latest.Version);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(33, "p");
                builder.AddAttribute(34, "class", "text-xs text-on-surface-variant opacity-75 mb-4 max-w-full truncate");
                builder.AddContent(35, group.Latest.Description);
                builder.CloseElement();

                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "class", "grid grid-cols-2 gap-4 pt-3 border-t border-outline-variant/5 text-xs mb-4");
                builder.OpenElement(38, "div");
                builder.OpenElement(39, "span");
                builder.AddAttribute(40, "class", "text-[10px] font-semibold text-on-surface-variant opacity-50 block mb-1");
                builder.AddContent(41, Loc["WorkflowsDefs_Col_Status"]);
                builder.CloseElement();
                // Adds a small top margin so the switch lines up under its label in the card grid.
                BuildStatusSwitch(builder, 42, group.Latest, "relative inline-flex items-center cursor-pointer group mt-0.5");
                builder.CloseElement();
                builder.OpenElement(43, "div");
                builder.OpenElement(44, "span");
                builder.AddAttribute(45, "class", "text-[10px] font-semibold text-on-surface-variant opacity-50 block mb-1");
                builder.AddContent(46, Loc["WorkflowsDefs_Col_CreatedAt"]);
                builder.CloseElement();
                builder.OpenElement(47, "span");
                builder.AddAttribute(48, "class", "text-on-surface font-semibold text-[11px] block mt-0.5");
                builder.AddContent(49, group.Latest.CreatedAt.ToLocalTime().ToString("g"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "mt-4 pt-3 border-t border-outline-variant/5 flex justify-between items-center gap-2");
                // With history, the footer's left side holds a toggle that also shows how many
                // older versions exist.
                if (group.History.Any())
                {
                    builder.OpenElement(52, "button");
                    builder.AddAttribute(53, "class", "px-3 py-2 rounded-xl border border-outline-variant/10 hover:bg-surface-container-high text-xs font-bold flex items-center gap-1.5 transition-all text-on-surface-variant");
                    builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => group.ShowDetails = !group.ShowDetails));
                    builder.OpenElement(55, "span");
                    builder.AddAttribute(56, "class", "material-symbols-outlined text-sm transform transition-transform duration-200 " + (group.ShowDetails ? "rotate-180" : ""));
                    builder.AddContent(57, "keyboard_arrow_down");
                    builder.CloseElement();
                    builder.OpenElement(58, "span");
                    // The localized text is used as a format string, with the history count
                    // filling its first placeholder. Example: two older versions put 2 into that
                    // slot.
                    builder.AddContent(59, string.Format(Loc["WorkflowsDefs_OldVersions"].ToString(), group.History.Count));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    // An empty div keeps the footer's justify-between layout, so the action
                    // buttons stay on the right even without a history toggle.
                    builder.AddMarkupContent(60, "<div></div>");
                }
                // The cards pass 8×8 buttons with no scaling effects.
                BuildActionButtons(builder, 61, group.Latest,
                    "flex items-center gap-1",
                    "w-8 h-8 rounded-xl hover:bg-surface-container-highest flex items-center justify-center transition-all text-secondary",
                    "w-8 h-8 rounded-xl hover:bg-surface-container-highest flex items-center justify-center transition-all text-primary",
                    "w-8 h-8 rounded-xl hover:bg-error/10 flex items-center justify-center transition-all text-error");
                builder.CloseElement();

                // Same double check as the table: the panel needs both the open flag and at least
                // one older version.
                if (group.ShowDetails && group.History.Any())
                {
                    builder.OpenElement(62, "div");
                    builder.AddAttribute(63, "class", "mt-4 p-4 bg-surface-container-high dark:bg-white/3 rounded-xl border border-outline-variant/10 space-y-3");
                    builder.OpenElement(64, "div");
                    builder.AddAttribute(65, "class", "flex items-center gap-2 border-b border-outline-variant/10 pb-2");
                    builder.AddMarkupContent(66, "<span class=\"material-symbols-outlined text-secondary text-sm\">history</span>");
                    builder.OpenElement(67, "h4");
                    builder.AddAttribute(68, "class", "text-[10px] font-bold text-on-surface uppercase tracking-wider");
                    builder.AddContent(69, Loc["WorkflowsDefs_PastVersions"]);
                    builder.CloseElement();
                    builder.CloseElement();
                    foreach (var version in group.History)
                    {
                        builder.OpenElement(70, "div");
                        builder.AddAttribute(71, "class", "flex justify-between items-center gap-4 text-xs py-1");
                        builder.OpenElement(72, "div");
                        builder.OpenElement(73, "div");
                        builder.AddAttribute(74, "class", "flex items-center gap-2");
                        builder.OpenElement(75, "span");
                        builder.AddAttribute(76, "class", "font-bold");
                        builder.AddContent(77, "v");
                        builder.AddContent(78, version.Version);
                        builder.CloseElement();
                        builder.OpenElement(79, "span");
                        builder.AddAttribute(80, "class", "text-[9px] text-on-surface-variant opacity-60");
                        builder.AddContent(81, version.CreatedAt.ToLocalTime().ToString("g"));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.OpenElement(82, "span");
                        builder.AddAttribute(83, "class", "text-[10px] text-on-surface-variant opacity-75 truncate max-w-[150px] block mt-0.5");
                        builder.AddContent(84, version.Description);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.OpenElement(85, "a");
                        builder.AddAttribute(86, "class", "px-2.5 py-1 bg-surface-container-lowest text-on-surface border border-outline-variant hover:bg-surface-container-low rounded-md text-[9px] font-bold transition-all");
                        // Same read-only designer link as the table's history rows, shown as a
                        // smaller button without an icon.
                        builder.AddAttribute(87, "href", $"/workflows/design/{version.Id}?readonly=true");
                        builder.AddContent(88, Loc["WorkflowsDefs_View"]);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The order matters. The permission lookup sends CurrentUserEmail, so the user is read first.
    /// Both layouts show a spinner while WorkflowGroups is null, and a render can happen as soon as
    /// this method first waits on a call.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await GetCurrentUser();
        await LoadPermissions();
        await LoadData();
    }

    /// <summary>
    /// Reads the current authentication state and picks the value used to identify the user to the
    /// identity API.
    /// </summary>
    private async Task GetCurrentUser()
    {
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        // Starts from the identity name, or an empty string if there is no identity or name.
        CurrentUserEmail = authState.User?.Identity?.Name ?? "";
        if (authState.User != null)
        {
            // A non-empty email claim replaces the name. If there is none, the name stays.
            var emailClaim = authState.User.FindFirst(c => c.Type == ClaimTypes.Email);
            if (emailClaim != null && !string.IsNullOrEmpty(emailClaim.Value))
            {
                CurrentUserEmail = emailClaim.Value;
            }
        }
    }

    /// <summary>
    /// Fetches the permission names for CurrentUserEmail from the "identity" client. The email is
    /// escaped with Uri.EscapeDataString so characters like "+" or "@" survive the query string.
    /// </summary>
    private async Task LoadPermissions()
    {
        try
        {
            var client = ClientFactory.CreateClient("identity");
            var perms = await client.GetFromJsonAsync<List<string>>($"/api/permissions/my?userEmail={Uri.EscapeDataString(CurrentUserEmail)}");
            // A null body leaves the previous set, which on first load is the empty one.
            if (perms != null)
                UserPermissions = new HashSet<string>(perms);
        }
        catch (Exception ex)
        {
            // Failures are only written to the console. The page keeps working, with every
            // permission-gated control hidden.
            Console.WriteLine($"Permission load error: {ex.Message}");
        }
    }

    /// <summary>
    /// An exact, case-sensitive lookup in a default string HashSet, so the names passed in must
    /// match the API's spelling exactly.
    /// </summary>
    private bool HasPermission(string permission) => UserPermissions.Contains(permission);

    /// <summary>
    /// Loads every definition and rebuilds WorkflowGroups from scratch. This is the first load, and
    /// it also refreshes the list after a successful copy or delete and after a failed toggle. Each
    /// rebuild creates new group objects, so every expanded panel closes.
    /// </summary>
    private async Task LoadData()
    {
        try
        {
            var client = ClientFactory.CreateClient("workflow");
            var definitions = await client.GetFromJsonAsync<List<WorkflowDefinitionDto>>("/api/workflow-definitions");
            
            if (definitions != null)
            {
                // A definition with no RootId uses its own Id as the key, and versions that point
                // to it join its group. Example: Id a at v1 with no RootId, and b at v2 with
                // RootId a, form one group with b as Latest and a in History. Groups are sorted by
                // Latest.CreatedAt, newest first.
                WorkflowGroups = definitions
                    .GroupBy(d => d.RootId ?? d.Id)
                    .Select(g => new WorkflowGroup
                    {
                        Latest = g.OrderByDescending(d => d.Version).First(),
                        History = g.OrderByDescending(d => d.Version).Skip(1).ToList()
                    })
                    .OrderByDescending(g => g.Latest.CreatedAt)
                    .ToList();
            }
            else
            {
                // A null body counts as loaded-but-empty, so the no-data message appears instead
                // of an endless spinner.
                WorkflowGroups = new List<WorkflowGroup>();
            }
        }
        catch (Exception ex)
        {
            // Shows a fixed message followed by the exception text, then sets an empty list so the
            // page leaves the loading state.
            Snackbar.Add($"Veri yükleme hatası: {ex.Message}", Severity.Error);
            WorkflowGroups = new List<WorkflowGroup>();
        }
    }

    /// <summary>
    /// Stores the box's current text, using an empty string for a null value, and asks for a
    /// re-render so FilteredGroups runs again with the new query.
    /// </summary>
    private void OnSearchChanged(ChangeEventArgs e)
    {
        _searchQuery = e.Value?.ToString() ?? "";
        StateHasChanged();
    }

    /// <summary>
    /// Recomputed on every read from WorkflowGroups, the selected tab and the search text, with
    /// nothing cached. It returns an empty sequence while WorkflowGroups is null, which is never
    /// shown because both layouts check for null first.
    /// </summary>
    private IEnumerable<WorkflowGroup> FilteredGroups
    {
        get
        {
            if (WorkflowGroups == null) return Enumerable.Empty<WorkflowGroup>();
            
            var query = WorkflowGroups.AsEnumerable();

            // The tab filter looks only at Latest.IsActive, the same rule the stat cards use.
            if (_selectedTab == "Active")
                query = query.Where(g => g.Latest.IsActive);
            else if (_selectedTab == "Passive")
                query = query.Where(g => !g.Latest.IsActive);

            // A query that is empty or only whitespace skips text filtering entirely, so every
            // group in the current tab is shown.
            if (!string.IsNullOrWhiteSpace(_searchQuery))
            {
                // A group matches if its Latest name or description contains the query ignoring
                // case, or if the version's text contains it. Example: "2" matches both v2 and
                // v12, and "Invoice" matches a name like "invoice approval".
                query = query.Where(g => 
                    (!string.IsNullOrEmpty(g.Latest.Name) && g.Latest.Name.Contains(_searchQuery, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(g.Latest.Description) && g.Latest.Description.Contains(_searchQuery, StringComparison.OrdinalIgnoreCase)) ||
                    g.Latest.Version.ToString().Contains(_searchQuery));
            }
            return query;
        }
    }

    /// <summary>
    /// After confirmation, posts the given definition's name, description and definition JSON to
    /// its versions endpoint, creating a new version of the same template. Success reloads the list
    /// so the new version becomes Latest.
    /// </summary>
    private async Task CreateNewVersion(WorkflowDefinitionDto definition)
    {
        var parameters = new DialogParameters<ConfirmationDialog>
        {
            { x => x.Title, Loc["WorkflowsDefs_NewVersionTitle"].ToString() },
            { x => x.Content, string.Format(Loc["WorkflowsDefs_NewVersionConfirm"].ToString(), definition.Name) },
            { x => x.ConfirmText, Loc["Btn_YesCreate"].ToString() },
            { x => x.CancelText, Loc["Btn_Cancel"].ToString() },
            { x => x.Color, "Primary" },
            { x => x.Icon, "file_copy" }
        };
        // The same dialog options are used by all three confirmations: no header, closable with
        // Escape, extra-small and full width.
        var options = new DialogOptions { NoHeader = true, CloseOnEscapeKey = true, MaxWidth = MaxWidth.ExtraSmall, FullWidth = true };
        var dialog = await DialogService.ShowAsync<ConfirmationDialog>(Loc["WorkflowsDefs_NewVersionTitle"].ToString(), parameters, options);
        // Waits until the dialog closes. A cancelled or missing result skips the API call
        // entirely.
        var result = await dialog.Result;

        if (result is not null && !result.Canceled)
        {
            try
            {
                var client = ClientFactory.CreateClient("workflow");
                // The body is an anonymous object holding only these three properties. The version
                // number is not sent.
                var res = await client.PostAsJsonAsync($"/api/workflow-definitions/{definition.Id}/versions", new { definition.Name, definition.Description, definition.DefinitionJson });
                if (res.IsSuccessStatusCode)
                {
                    Snackbar.Add(Loc["WorkflowsDefs_NewVersionSuccess"], Severity.Success);
                    // A reload is needed because the new version changes which definition is
                    // Latest and how many versions are counted.
                    await LoadData();
                }
                else
                {
                    // A non-success status shows a generic localized error; the response body is
                    // not read here.
                    Snackbar.Add(Loc["WorkflowsDefs_NewVersionError"], Severity.Error);
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add(string.Format(Loc["Common_UnexpectedError"].ToString(), ex.Message), Severity.Error);
            }
        }
    }

    /// <summary>
    /// After confirmation, deletes one definition by id. Success reloads the list. A failed status
    /// shows the server's response text inside the localized error message.
    /// </summary>
    private async Task DeleteWorkflow(Guid id)
    {
        var parameters = new DialogParameters<ConfirmationDialog>
        {
            { x => x.Title, Loc["WorkflowsDefs_DeleteTitle"].ToString() },
            { x => x.Content, Loc["WorkflowsDefs_DeleteConfirm"].ToString() },
            { x => x.ConfirmText, Loc["Btn_YesDelete"].ToString() },
            { x => x.CancelText, Loc["Btn_Cancel"].ToString() },
            { x => x.Color, "Error" },
            { x => x.Icon, "delete" }
        };
        var options = new DialogOptions { NoHeader = true, CloseOnEscapeKey = true, MaxWidth = MaxWidth.ExtraSmall, FullWidth = true };
        var dialog = await DialogService.ShowAsync<ConfirmationDialog>(Loc["WorkflowsDefs_DeleteTitle"].ToString(), parameters, options);
        var result = await dialog.Result;

        if (result is not null && !result.Canceled)
        {
            try
            {
                var client = ClientFactory.CreateClient("workflow");
                // Only the id is in the path. Whatever the server does to the other versions of
                // the group shows up after the reload.
                var res = await client.DeleteAsync($"/api/workflow-definitions/{id}");
                if (res.IsSuccessStatusCode)
                {
                    Snackbar.Add(Loc["WorkflowsDefs_DeleteSuccess"], Severity.Success);
                    await LoadData();
                }
                else
                {
                    // The raw response body is read and put into the message, so the server's own
                    // error text reaches the user.
                    var error = await res.Content.ReadAsStringAsync();
                    Snackbar.Add(string.Format(Loc["WorkflowsDefs_DeleteError"].ToString(), error), Severity.Error);
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add(string.Format(Loc["Common_UnexpectedError"].ToString(), ex.Message), Severity.Error);
            }
        }
    }

    /// <summary>
    /// Asks for confirmation, then calls the toggle endpoint. On success it flips IsActive locally
    /// instead of reloading; on failure it reloads, so the switch always ends up matching the
    /// server.
    /// </summary>
    private async Task ToggleActive(WorkflowDefinitionDto definition)
    {
        // The label names the state the definition will move to. Example: an active definition
        // gets the passive label, which fills the dialog text and the confirm button.
        var nextStatus = definition.IsActive ? Loc["WorkflowsDefs_StatusPassive"].ToString() : Loc["WorkflowsDefs_StatusActive"].ToString();
        var parameters = new DialogParameters<ConfirmationDialog>
        {
            { x => x.Title, Loc["WorkflowsDefs_ToggleTitle"].ToString() },
            { x => x.Content, string.Format(Loc["WorkflowsDefs_ToggleConfirm"].ToString(), nextStatus) },
            { x => x.ConfirmText, string.Format(Loc["Btn_YesDoToggle"].ToString(), nextStatus) },
            { x => x.CancelText, Loc["Btn_Cancel"].ToString() },
            { x => x.Color, definition.IsActive ? "Warning" : "Success" },
            { x => x.Icon, "toggle_on" }
        };
        // The dialog color above is "Warning" when deactivating and "Success" when activating.
        var options = new DialogOptions { NoHeader = true, CloseOnEscapeKey = true, MaxWidth = MaxWidth.ExtraSmall, FullWidth = true };
        var dialog = await DialogService.ShowAsync<ConfirmationDialog>(Loc["WorkflowsDefs_ToggleTitle"].ToString(), parameters, options);
        var result = await dialog.Result;

        if (result is not null && !result.Canceled)
        {
            try
            {
                var client = ClientFactory.CreateClient("workflow");
                // A PUT with no body; the server decides the new state from the id alone.
                var res = await client.PutAsync($"/api/workflow-definitions/{definition.Id}/toggle-active", null);
                if (res.IsSuccessStatusCode)
                {
                    // The local flip updates only this object. The stat cards, tab filter, switch
                    // and card border pick it up on the re-render that follows.
                    definition.IsActive = !definition.IsActive;
                    var statusStr = definition.IsActive ? Loc["WorkflowsDefs_StatusActive"].ToString() : Loc["WorkflowsDefs_StatusPassive"].ToString();
                    Snackbar.Add(string.Format(Loc["WorkflowsDefs_ToggleSuccess"].ToString(), statusStr), Severity.Success);
                }
                else
                {
                    // A failed status reloads the list so the switch shows the server's state
                    // again.
                    Snackbar.Add(Loc["WorkflowsDefs_ToggleError"], Severity.Error);
                    await LoadData();
                }
            }
            catch (Exception ex)
            {
                // The exception path also reloads, so the page does not keep a state the server
                // may not have.
                Snackbar.Add(string.Format(Loc["Common_UnexpectedError"].ToString(), ex.Message), Severity.Error);
                await LoadData();
            }
        }
    }
}
