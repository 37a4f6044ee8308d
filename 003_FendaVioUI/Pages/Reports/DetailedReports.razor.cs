/*
 * Renders a workflow-run report page by building its render tree in code, with date presets,
 * filters, a results grid, a summary strip, CSV export and a detail dialog. On initialization it
 * reads the user's role, fetches workflow definitions and users, and also tenants for super
 * admins, in parallel. It then applies the month preset and posts the filter to the reporting
 * service. The filter controls only write into Filter and DateRange, and nothing reloads until the
 * filter button calls LoadData. LoadData copies the date range into Filter, posts it, and replaces
 * ReportItems. ReportItems then feeds the export button state, the summary counts, the grid and
 * the CSV. Clicking a row stores it in _selectedItem and opens the dialog, which reads that field.
 */
using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using MudBlazor;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;
using FendaVio.Shared.Resources;

namespace FendaVio.UI.Pages.Reports
{
    /// <summary>
    /// The page only renders for an authenticated user, and the route attribute is given here
    /// because the component is a plain class rather than a .razor markup file.
    /// </summary>
    [Authorize]
    [Route("/reports/details")]
    public class DetailedReports : ComponentBase
    {
        /// <summary>
        /// Shared by every column header in RenderColumns so all headers get the same padding and
        /// background.
        /// </summary>
        private const string HeaderCellClass = "px-6 py-4 bg-surface-container dark:bg-[#1a1a1a] border-b border-outline-variant/10";
        /// <summary>
        /// RenderPresetButton picks this or InactivePresetClass by comparing its preset key with
        /// _selectedDatePreset, so exactly one preset looks pressed at a time.
        /// </summary>
        private const string ActivePresetClass = "bg-primary text-on-primary border-primary shadow-sm";
        private const string InactivePresetClass = "bg-surface-container-lowest dark:bg-[#121212] text-on-surface-variant border-outline-variant/10 hover:bg-surface-container-high";
        /// <summary>
        /// Ends with a space on purpose: GetStatusBadgeClass's result is appended directly, and
        /// without it the last base class and the first colour class would merge into one token.
        /// </summary>
        private const string StatusBadgeBaseClass = "inline-flex items-center px-2 py-0.5 rounded text-[9px] font-bold uppercase tracking-wider ";

        /// <summary>
        /// Indexer results are LocalizedString values; where a string parameter is expected they
        /// convert implicitly, elsewhere the code reads .Value.
        /// </summary>
        [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
        [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        /// <summary>
        /// Three named clients are created from this factory: "workflow" and "identity" for
        /// metadata, "reporting" for the report query.
        /// </summary>
        [Inject] private IHttpClientFactory ClientFactory { get; set; } = default!;

        /// <summary>
        /// Starts as the last 30 days including the current time of day. OnInitializedAsync
        /// replaces it with the month preset, but the first render before that await completes may
        /// still show this range.
        /// </summary>
        private DateRange DateRange = new(DateTime.Now.AddDays(-30), DateTime.Now);
        /// <summary>
        /// Request body for the report POST. The selects write TenantId, Status,
        /// WorkflowDefinitionId and InitiatorUserId straight into it, while StartDate and EndDate
        /// are copied from DateRange only inside LoadData.
        /// </summary>
        private DetailedReportFilter Filter = new();
        /// <summary>
        /// Replaced as a whole on each successful load and left untouched on a failed one, so a
        /// failed search keeps showing the previous results.
        /// </summary>
        private List<DetailedReportItemDto> ReportItems = new();
        /// <summary>
        /// True while LoadData runs; it hides the summary strip and puts the grid into its loading
        /// state.
        /// </summary>
        private bool _loading;
        private List<WorkflowDefinitionDto> Workflows = new();
        private List<UserDto> Users = new();
        /// <summary>
        /// Set once from the "SuperAdmin" role in OnInitializedAsync; it decides both whether
        /// tenants are fetched and whether the tenant picker is rendered.
        /// </summary>
        private bool isSuperAdmin;
        /// <summary>
        /// Key of the highlighted preset button. The value "custom" matches no switch arm in
        /// SetDatePreset, so choosing it keeps whatever range is already set.
        /// </summary>
        private string _selectedDatePreset = "month";
        /// <summary>
        /// Filled only for super admins; SearchTenants filters this list in memory instead of
        /// calling the server per keystroke.
        /// </summary>
        private List<Tenant> Tenants = new();
        private FendaVio.Shared.Models.Tenant? _selectedTenant;
        /// <summary>
        /// The setter compares by Id, so selecting another object with the same Id changes nothing.
        /// A real change also copies the Id into Filter.TenantId, and clearing the picker sets it
        /// to null.
        /// </summary>
        private FendaVio.Shared.Models.Tenant? SelectedTenant
        {
            get => _selectedTenant;
            set
            {
                if (_selectedTenant?.Id != value?.Id)
                {
                    _selectedTenant = value;
                    Filter.TenantId = value?.Id;
                }
            }
        }

        // Detail dialog state
        private bool _detailDialogOpen;
        /// <summary>
        /// Null until the first row click, which is why every read in RenderDetailContent goes
        /// through a null check.
        /// </summary>
        private DetailedReportItemDto? _selectedItem;

        /// <summary>
        /// Sequence numbers are literal per source position and must stay the same across renders
        /// for Blazor's diffing. Helper methods wrap their output in regions so their own numbering
        /// can restart at 0 without clashing.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // PageTitle takes its text through ChildContent, so the localized title is wrapped in
            // a small fragment with its own sequence 0.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(0, Loc["AppRepDet_Title"].Value)));
            builder.CloseComponent();

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "space-y-8 pb-20");

            // Page header
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "flex flex-col md:flex-row md:items-center justify-between gap-6 border-b border-outline-variant/10 pb-6");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "flex items-center gap-4.5");
            builder.AddMarkupContent(8, "<div class=\"w-14 h-14 rounded-2xl bg-primary/10 text-primary flex items-center justify-center shadow-inner\"><span class=\"material-symbols-outlined text-[28px] font-bold\">manage_search</span></div>");
            builder.OpenElement(9, "div");
            builder.OpenElement(10, "h1");
            builder.AddAttribute(11, "class", "font-headline text-2xl font-black text-on-surface tracking-tight");
            builder.AddContent(12, Loc["AppRepDet_Header"].Value);
            builder.CloseElement();
            builder.OpenElement(13, "p");
            builder.AddAttribute(14, "class", "text-xs text-on-surface-variant mt-1 font-semibold tracking-wide uppercase opacity-75");
            builder.AddContent(15, Loc["AppRepDet_Desc"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "flex items-center gap-3");
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "class", "px-5 py-2.5 bg-success text-on-success hover:brightness-110 active:scale-95 rounded-xl text-xs font-bold flex items-center shadow-md transition-all duration-300 hover:scale-[1.02] disabled:opacity-50");
            // The click handler is ExportCsv. The next line disables the button when there are no
            // rows, and Blazor drops a false boolean attribute entirely.
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportCsv));
            builder.AddAttribute(21, "disabled", !ReportItems.Any());
            // Trusted markup with a fixed label; AddMarkupContent inserts it as HTML, not as
            // escaped text.
            builder.AddMarkupContent(22, "<span class=\"material-symbols-outlined mr-2 text-[16px]\">download</span> CSV İndir");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Filters
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "bg-surface-container-low dark:bg-[#1e1e1e] p-6 rounded-3xl border border-outline-variant/10 shadow-[0_12px_40px_rgba(0,0,0,0.03)] dark:shadow-[0_12px_40px_rgba(0,0,0,0.25)]");
            builder.AddMarkupContent(25, "<h4 class=\"text-sm font-bold text-on-surface flex items-center gap-2 mb-6 uppercase tracking-wider\"><span class=\"material-symbols-outlined text-primary text-[20px]\">filter_alt</span> Filtreler</h4>");

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "flex flex-wrap gap-2 mb-6");
            // Each preset gets its own outer sequence (28 to 32), and the helper's region keeps
            // the inner elements numbered 0 to 4 for every button.
            RenderPresetButton(builder, 28, "today", "AppRepDet_FltToday");
            RenderPresetButton(builder, 29, "week", "AppRepDet_FltWeek");
            RenderPresetButton(builder, 30, "month", "AppRepDet_FltMonth");
            RenderPresetButton(builder, 31, "3months", "AppRepDet_Flt3Month");
            RenderPresetButton(builder, 32, "custom", "AppRepDet_FltCustom");
            builder.CloseElement();

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "grid grid-cols-1 md:grid-cols-2 lg:grid-cols-4 gap-4 items-end");

            builder.OpenComponent<MudDateRangePicker>(35);
            builder.AddComponentParameter(36, "Label", Loc["AppRepDet_LabelDate"].Value);
            builder.AddComponentParameter(37, "Variant", Variant.Outlined);
            builder.AddComponentParameter(38, "Margin", Margin.Dense);
            builder.AddComponentParameter(39, "DateRange", DateRange);
            // Only stores the picked range; no request is sent until the filter button is pressed.
            builder.AddComponentParameter(40, "DateRangeChanged", EventCallback.Factory.Create<DateRange>(this, value => { DateRange = value; }));
            builder.CloseComponent();

            // Non-super-admins never see the tenant picker, so for them Filter.TenantId stays at
            // its initial value.
            if (isSuperAdmin)
            {
                builder.OpenComponent<MudAutocomplete<Tenant>>(41);
                builder.AddComponentParameter(42, "Label", Loc["AppRepDet_LabelTenant"].Value);
                // Search runs against the already loaded Tenants list; the cancellation token is
                // accepted but not used.
                builder.AddComponentParameter(43, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<Tenant>>>(SearchTenants));
                // Uses a null-conditional so an empty selection converts without throwing.
                builder.AddComponentParameter(44, "ToStringFunc", new Func<Tenant, string>(t => t?.Name!));
                builder.AddComponentParameter(45, "Variant", Variant.Outlined);
                builder.AddComponentParameter(46, "Margin", Margin.Dense);
                builder.AddComponentParameter(47, "Clearable", true);
                builder.AddComponentParameter(48, "Dense", true);
                builder.AddComponentParameter(49, "Placeholder", Loc["AppRepPerf_PlaceholderAll"].Value);
                builder.AddComponentParameter(50, "Value", SelectedTenant);
                // Routed through the SelectedTenant property so Filter.TenantId is updated along
                // with the field.
                builder.AddComponentParameter(51, "ValueChanged", EventCallback.Factory.Create<Tenant>(this, value => { SelectedTenant = value; }));
                builder.CloseComponent();
            }

            builder.OpenComponent<MudSelect<string>>(52);
            builder.AddComponentParameter(53, "Label", Loc["AppRepDet_LabelStatus"].Value);
            builder.AddComponentParameter(54, "Clearable", true);
            builder.AddComponentParameter(55, "Variant", Variant.Outlined);
            builder.AddComponentParameter(56, "Margin", Margin.Dense);
            builder.AddComponentParameter(57, "Value", Filter.Status);
            builder.AddComponentParameter(58, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { Filter.Status = value; }));
            // Child content uses a nested builder whose sequence numbers start again at 0,
            // independent of the outer ones.
            builder.AddAttribute(59, "ChildContent", (RenderFragment)(b =>
            {
                // Option values are the raw status codes, the same codes GetStatusText and
                // GetStatusBadgeClass switch on; "Suspended" is not offered as a filter.
                RenderSelectItem(b, 0, "Completed", Loc["AppRepDet_StatCompleted"]);
                RenderSelectItem(b, 1, "Running", Loc["AppRepDet_StatRunning"]);
                RenderSelectItem(b, 2, "Failed", Loc["AppRepDet_StatFailed"]);
                RenderSelectItem(b, 3, "Cancelled", Loc["AppRepDet_StatCancelled"]);
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudSelect<string>>(60);
            builder.AddComponentParameter(61, "Label", Loc["AppRepDet_LabelFlowType"].Value);
            builder.AddComponentParameter(62, "Clearable", true);
            builder.AddComponentParameter(63, "Variant", Variant.Outlined);
            builder.AddComponentParameter(64, "Margin", Margin.Dense);
            builder.AddComponentParameter(65, "Value", Filter.WorkflowDefinitionId);
            builder.AddComponentParameter(66, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { Filter.WorkflowDefinitionId = value; }));
            builder.AddAttribute(67, "ChildContent", (RenderFragment)(b =>
            {
                // Every option reuses sequence 0 inside its own region, which is the usual pattern
                // for loops; the option value is the definition Id as a string and the label adds
                // the version.
                foreach (var wf in Workflows)
                {
                    RenderSelectItem(b, 0, wf.Id.ToString(), $"{wf.Name} (v.{wf.Version})");
                }
            }));
            builder.CloseComponent();

            // The starter select sits in a wrapper spanning three columns on large screens,
            // leaving the fourth column for the filter button.
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "lg:col-span-3");
            builder.OpenComponent<MudSelect<string>>(70);
            builder.AddComponentParameter(71, "Label", Loc["AppRepDet_LabelStarter"].Value);
            builder.AddComponentParameter(72, "Clearable", true);
            builder.AddComponentParameter(73, "Variant", Variant.Outlined);
            builder.AddComponentParameter(74, "Margin", Margin.Dense);
            builder.AddComponentParameter(75, "Value", Filter.InitiatorUserId);
            builder.AddComponentParameter(76, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { Filter.InitiatorUserId = value; }));
            builder.AddAttribute(77, "ChildContent", (RenderFragment)(b =>
            {
                foreach (var user in Users)
                {
                    // Option value is the user Id, which is what Filter.InitiatorUserId is
                    // compared against by the report endpoint.
                    RenderSelectItem(b, 0, user.Id, $"{user.FirstName} {user.LastName} ({user.UserName})");
                }
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(78, "button");
            builder.AddAttribute(79, "class", "px-5 py-2.5 bg-primary text-on-primary hover:brightness-110 active:scale-95 rounded-xl text-xs font-bold shadow-md hover:shadow-lg transition-all duration-300 flex items-center justify-center gap-2 hover:scale-[1.02]");
            // This button and OnInitializedAsync are the only callers of LoadData, so changing a
            // filter or preset has no effect until it is pressed.
            builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadData));
            builder.AddMarkupContent(81, "<span class=\"material-symbols-outlined text-[16px]\">search</span> Filtrele");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // Summary
            if (!_loading && ReportItems.Any())
            {
                builder.OpenElement(82, "div");
                builder.AddAttribute(83, "class", "flex items-center gap-2.5 px-4 py-3 bg-info/10 border border-info/20 text-info rounded-xl text-xs font-semibold");
                builder.AddMarkupContent(84, "<span class=\"material-symbols-outlined text-[18px]\">info</span>");
                builder.OpenElement(85, "span");
                builder.AddMarkupContent(86, "Toplam ");
                builder.OpenElement(87, "strong");
                builder.AddContent(88, ReportItems.Count);
                builder.CloseElement();
                builder.AddMarkupContent(89, " kayıt bulundu. Tamamlanan: ");
                builder.OpenElement(90, "strong");
                builder.AddAttribute(91, "class", "text-success");
                builder.AddContent(92, ReportItems.Count(x => x.Status == "Completed"));
                builder.CloseElement();
                builder.AddMarkupContent(93, " | Devam Eden: ");
                builder.OpenElement(94, "strong");
                builder.AddAttribute(95, "class", "text-primary");
                builder.AddContent(96, ReportItems.Count(x => x.Status == "Running"));
                builder.CloseElement();
                builder.AddMarkupContent(97, " | Hatalı: ");
                builder.OpenElement(98, "strong");
                builder.AddAttribute(99, "class", "text-error");
                builder.AddContent(100, ReportItems.Count(x => x.Status == "Failed"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Results grid
            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "bg-surface-container-low dark:bg-[#1e1e1e] rounded-3xl border border-outline-variant/10 shadow-[0_12px_40px_rgba(0,0,0,0.03)] dark:shadow-[0_12px_40px_rgba(0,0,0,0.25)] overflow-hidden");
            // The grid works client-side on the loaded list; paging, sorting and column filtering
            // never call the server.
            builder.OpenComponent<MudDataGrid<DetailedReportItemDto>>(103);
            builder.AddComponentParameter(104, "Items", ReportItems);
            builder.AddComponentParameter(105, "Filterable", true);
            builder.AddComponentParameter(106, "Loading", _loading);
            builder.AddComponentParameter(107, "Hover", true);
            builder.AddComponentParameter(108, "Dense", true);
            // Row clicks go to OnRowClick, which fills _selectedItem and opens the dialog declared
            // further down.
            builder.AddComponentParameter(109, "RowClick", EventCallback.Factory.Create<DataGridRowClickEventArgs<DetailedReportItemDto>>(this, OnRowClick));
            builder.AddComponentParameter(110, "RowStyle", "cursor: pointer;");
            builder.AddComponentParameter(111, "SortMode", SortMode.Single);
            builder.AddComponentParameter(112, "Class", "bg-transparent text-on-surface");
            // The method group converts to a RenderFragment, so the column definitions live in
            // RenderColumns.
            builder.AddAttribute(113, "Columns", (RenderFragment)RenderColumns);
            builder.AddAttribute(114, "PagerContent", (RenderFragment)(b =>
            {
                b.OpenElement(0, "div");
                b.AddAttribute(1, "class", "px-6 py-4 border-t border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a]");
                b.OpenComponent<MudDataGridPager<DetailedReportItemDto>>(2);
                // The braces are placeholders the pager fills with the first and last row of the
                // page and the total count.
                b.AddComponentParameter(3, "InfoFormat", "{first_item}-{last_item} / {all_items}");
                b.AddComponentParameter(4, "RowsPerPageString", Loc["AppRepPerf_PageSize"].Value);
                b.CloseComponent();
                b.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();

            // Detail dialog
            builder.OpenComponent<MudDialog>(115);
            // The built-in close button is turned off because TitleContent renders its own close
            // button.
            builder.AddComponentParameter(116, "Options", new DialogOptions { CloseButton = false, MaxWidth = MaxWidth.Small, FullWidth = true });
            builder.AddComponentParameter(117, "Class", "rounded-3xl overflow-hidden border border-outline-variant/10 shadow-2xl bg-surface-container-low dark:bg-[#121212]");
            builder.AddComponentParameter(118, "Visible", _detailDialogOpen);
            builder.AddComponentParameter(119, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { _detailDialogOpen = value; }));
            builder.AddAttribute(120, "TitleContent", (RenderFragment)(b =>
            {
                b.OpenElement(0, "div");
                b.AddAttribute(1, "class", "px-6 py-5 border-b border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a] flex items-center justify-between");
                b.AddMarkupContent(2, "<div class=\"flex items-center gap-2.5\"><span class=\"material-symbols-outlined text-primary text-[20px]\">info</span><h2 class=\"font-headline text-sm font-bold text-on-surface uppercase tracking-wider\">Akış Detayı</h2></div>");
                b.OpenElement(3, "button");
                b.AddAttribute(4, "type", "button");
                // Setting the field to false is enough; the event callback triggers a re-render
                // and the Visible parameter hides the dialog.
                b.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _detailDialogOpen = false; }));
                b.AddAttribute(6, "class", "w-8 h-8 rounded-full hover:bg-surface-container-high dark:hover:bg-[#2c2c2c] flex items-center justify-center transition-all text-on-surface-variant hover:scale-105 active:scale-95");
                b.AddMarkupContent(7, "<span class=\"material-symbols-outlined text-[18px]\">close</span>");
                b.CloseElement();
                b.CloseElement();
            }));
            // Detail rows come from RenderDetailContent, which reads _selectedItem each time the
            // dialog renders.
            builder.AddAttribute(121, "DialogContent", (RenderFragment)RenderDetailContent);
            builder.AddAttribute(122, "DialogActions", (RenderFragment)(b =>
            {
                b.OpenElement(0, "div");
                b.AddAttribute(1, "class", "w-full px-6 py-4.5 border-t border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a] flex justify-end");
                b.OpenElement(2, "button");
                b.AddAttribute(3, "class", "px-6 py-2.5 bg-primary text-on-primary hover:brightness-110 active:scale-95 rounded-xl text-xs font-bold shadow-md hover:shadow-lg transition-all duration-300 flex items-center gap-2 hover:scale-[1.02]");
                b.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _detailDialogOpen = false; }));
                b.AddMarkupContent(5, "<span>Kapat</span>");
                b.CloseElement();
                b.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Wraps the button in a region at the caller's sequence so its inner numbering can start
        /// at 0. The click lambda captures this button's preset key, and SetDatePreset only changes
        /// the range and highlight, without loading data.
        /// </summary>
        private void RenderPresetButton(RenderTreeBuilder builder, int sequence, string preset, string labelKey)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "px-3.5 py-1.5 rounded-full text-xs font-bold transition-all border " + (_selectedDatePreset == preset ? ActivePresetClass : InactivePresetClass));
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDatePreset(preset)));
            builder.AddContent(4, Loc[labelKey].Value);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Same region pattern as RenderPresetButton; static because it needs no component state,
        /// only the value and display text.
        /// </summary>
        private static void RenderSelectItem(RenderTreeBuilder builder, int sequence, string value, string text)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudSelectItem<string>>(0);
            builder.AddComponentParameter(1, "Value", value);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Returns a header template that ignores the header context and renders the given text as
        /// a styled label; localized strings passed in convert to string implicitly.
        /// </summary>
        private static RenderFragment<HeaderContext<DetailedReportItemDto>> ColumnHeader(string text) => context => b =>
        {
            b.OpenElement(0, "span");
            b.AddAttribute(1, "class", "font-bold uppercase tracking-wider text-[11px] text-on-surface-variant/70");
            b.AddContent(2, text);
            b.CloseElement();
        };

        /// <summary>
        /// Defines seven columns in display order. The property columns bind through expressions,
        /// while end time, duration and status use templates because they need computed values or
        /// conditional markup.
        /// </summary>
        private void RenderColumns(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PropertyColumn<DetailedReportItemDto, string>>(0);
            builder.AddComponentParameter(1, "Property", (Expression<Func<DetailedReportItemDto, string>>)(x => x.WorkflowName));
            builder.AddComponentParameter(2, "CellClass", "px-6 py-4 font-bold text-on-surface text-xs");
            builder.AddComponentParameter(3, "HeaderClass", HeaderCellClass);
            builder.AddComponentParameter(4, "HeaderTemplate", ColumnHeader(Loc["AppRepDet_ColName"]));
            builder.CloseComponent();

            builder.OpenComponent<PropertyColumn<DetailedReportItemDto, string>>(5);
            builder.AddComponentParameter(6, "Property", (Expression<Func<DetailedReportItemDto, string>>)(x => x.InitiatorName));
            builder.AddComponentParameter(7, "CellClass", "px-6 py-4 text-on-surface-variant text-xs");
            builder.AddComponentParameter(8, "HeaderClass", HeaderCellClass);
            builder.AddComponentParameter(9, "HeaderTemplate", ColumnHeader(Loc["AppRepDet_ColStarter"]));
            builder.CloseComponent();

            builder.OpenComponent<PropertyColumn<DetailedReportItemDto, DateTime>>(10);
            builder.AddComponentParameter(11, "Property", (Expression<Func<DetailedReportItemDto, DateTime>>)(x => x.StartedAt));
            // Grid start times show minutes only; the detail dialog shows the same value with
            // seconds.
            builder.AddComponentParameter(12, "Format", "dd.MM.yyyy HH:mm");
            builder.AddComponentParameter(13, "CellClass", "px-6 py-4 text-on-surface-variant text-xs");
            builder.AddComponentParameter(14, "HeaderClass", HeaderCellClass);
            builder.AddComponentParameter(15, "HeaderTemplate", ColumnHeader(Loc["AppRepDet_ColStart"]));
            builder.CloseComponent();

            builder.OpenComponent<TemplateColumn<DetailedReportItemDto>>(16);
            builder.AddComponentParameter(17, "CellClass", "px-6 py-4 text-xs");
            builder.AddComponentParameter(18, "HeaderClass", HeaderCellClass);
            builder.AddComponentParameter(19, "HeaderTemplate", ColumnHeader(Loc["AppRepDet_ColEnd"]));
            builder.AddComponentParameter(20, "CellTemplate", (RenderFragment<CellContext<DetailedReportItemDto>>)(context => b =>
            {
                // An unfinished run has no CompletedAt, so a faint dash is shown instead of a
                // date.
                if (context.Item.CompletedAt.HasValue)
                {
                    b.OpenElement(0, "span");
                    b.AddAttribute(1, "class", "text-on-surface-variant");
                    b.AddContent(2, context.Item.CompletedAt.Value.ToString("dd.MM.yyyy HH:mm"));
                    b.CloseElement();
                }
                else
                {
                    b.AddMarkupContent(3, "<span class=\"text-on-surface-variant/40\">—</span>");
                }
            }));
            builder.CloseComponent();

            builder.OpenComponent<TemplateColumn<DetailedReportItemDto>>(21);
            builder.AddComponentParameter(22, "CellClass", "px-6 py-4 text-xs");
            builder.AddComponentParameter(23, "HeaderClass", HeaderCellClass);
            builder.AddComponentParameter(24, "HeaderTemplate", ColumnHeader(Loc["AppRepDet_ColDur"]));
            // Finished runs use end minus start: starting at 10:00 and completing at 13:30 gives
            // 3.5 hours, shown as "3.5 saat". Unfinished runs use the current time at render, so
            // the figure only advances when the component re-renders.
            builder.AddComponentParameter(25, "CellTemplate", (RenderFragment<CellContext<DetailedReportItemDto>>)(context => b =>
            {
                if (context.Item.CompletedAt.HasValue)
                {
                    b.OpenElement(0, "span");
                    b.AddAttribute(1, "class", "font-medium text-on-surface");
                    b.AddContent(2, FormatDuration((context.Item.CompletedAt.Value - context.Item.StartedAt).TotalHours));
                    b.CloseElement();
                }
                else
                {
                    b.OpenElement(3, "span");
                    b.AddAttribute(4, "class", "font-medium text-warning");
                    b.AddContent(5, FormatDuration((DateTime.Now - context.Item.StartedAt).TotalHours));
                    b.CloseElement();
                }
            }));
            builder.CloseComponent();

            builder.OpenComponent<TemplateColumn<DetailedReportItemDto>>(26);
            builder.AddComponentParameter(27, "CellClass", "px-6 py-4");
            builder.AddComponentParameter(28, "HeaderClass", HeaderCellClass);
            // This header uses a fixed text, unlike the others that come from the localizer.
            builder.AddComponentParameter(29, "HeaderTemplate", ColumnHeader("Durum"));
            builder.AddComponentParameter(30, "CellTemplate", (RenderFragment<CellContext<DetailedReportItemDto>>)(context => b =>
            {
                b.OpenElement(0, "span");
                // Base badge classes plus the status-specific colours; unknown statuses fall back
                // to the neutral style in GetStatusBadgeClass.
                b.AddAttribute(1, "class", StatusBadgeBaseClass + GetStatusBadgeClass(context.Item.Status));
                b.AddContent(2, GetStatusText(context.Item.Status));
                b.CloseElement();
            }));
            builder.CloseComponent();

            builder.OpenComponent<PropertyColumn<DetailedReportItemDto, string>>(31);
            builder.AddComponentParameter(32, "Property", (Expression<Func<DetailedReportItemDto, string>>)(x => x.CurrentStep));
            builder.AddComponentParameter(33, "CellClass", "px-6 py-4 text-on-surface-variant text-xs");
            builder.AddComponentParameter(34, "HeaderClass", HeaderCellClass);
            builder.AddComponentParameter(35, "HeaderTemplate", ColumnHeader(Loc["AppRepDet_ColCurrentStep"]));
            builder.CloseComponent();
        }

        /// <summary>
        /// Every value is read through a null check because the dialog content can render before
        /// any row has been clicked.
        /// </summary>
        private void RenderDetailContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "p-6");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "divide-y divide-outline-variant/5 text-xs text-on-surface bg-surface-container-lowest dark:bg-[#1a1a1a] p-5 rounded-2xl border border-outline-variant/10 shadow-sm");

            RenderDetailRow(builder, 4, Loc["AppRepDet_ColName"], _selectedItem?.WorkflowName, "font-bold text-right");
            RenderDetailRow(builder, 5, Loc["AppRepDet_ColStarter"], _selectedItem?.InitiatorName, "font-bold text-right");
            RenderDetailRow(builder, 6, "Başlama Zamanı", _selectedItem?.StartedAt.ToString("dd.MM.yyyy HH:mm:ss"), "font-medium text-right");
            // When CompletedAt is null the row shows a fixed "still running" text instead of a
            // date.
            RenderDetailRow(builder, 7, "Bitiş Zamanı", _selectedItem?.CompletedAt?.ToString("dd.MM.yyyy HH:mm:ss") ?? "Devam ediyor", "font-medium text-right");

            // Three cases give the hours: a finished run uses end minus start, no selection gives
            // 0 (shown as "0 dk"), and a running item uses the current time minus start.
            double hours;
            if (_selectedItem?.CompletedAt != null)
                hours = (_selectedItem.CompletedAt.Value - _selectedItem.StartedAt).TotalHours;
            else if (_selectedItem == null)
                hours = 0;
            else
                hours = (DateTime.Now - _selectedItem.StartedAt).TotalHours;
            RenderDetailRow(builder, 8, "Toplam Süre", FormatDuration(hours), "font-bold text-right");

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "flex justify-between py-3 items-center");
            builder.AddMarkupContent(11, "<span class=\"text-on-surface-variant/70 font-medium\">Durum</span>");
            // The label is always rendered, but the badge only appears once an item is selected.
            if (_selectedItem != null)
            {
                builder.OpenElement(12, "span");
                builder.AddAttribute(13, "class", StatusBadgeBaseClass + GetStatusBadgeClass(_selectedItem.Status));
                builder.AddContent(14, GetStatusText(_selectedItem.Status));
                builder.CloseElement();
            }
            builder.CloseElement();

            RenderDetailRow(builder, 15, Loc["AppRepDet_ColCurrentStep"], _selectedItem?.CurrentStep, "font-bold text-right");
            // Shows the first eight characters of the instance id's string form. With no selection
            // the null-conditional chain yields null, and concatenation turns that into just
            // "...".
            RenderDetailRow(builder, 16, "Instance ID", _selectedItem?.InstanceId.ToString().Substring(0, 8) + "...", "font-mono text-[10px] text-right");

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders one label and value pair inside its own region; a null value adds no text,
        /// leaving the right side empty.
        /// </summary>
        private static void RenderDetailRow(RenderTreeBuilder builder, int sequence, string label, string? value, string valueClass)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex justify-between py-3");
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "text-on-surface-variant/70 font-medium");
            builder.AddContent(4, label);
            builder.CloseElement();
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", valueClass);
            builder.AddContent(7, value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// The order matters: the role must be known before LoadMetadata decides whether to fetch
        /// tenants, and the preset must be set before LoadData copies DateRange into Filter.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            var authState = await AuthStateProvider.GetAuthenticationStateAsync();
            isSuperAdmin = authState.User.IsInRole("SuperAdmin");
            await LoadMetadata();
            SetDatePreset("month"); // default preset
            await LoadData();
        }

        /// <summary>
        /// Records the preset for highlighting and derives the range from today's date at midnight.
        /// The week case counts back to Monday: ((int)DayOfWeek + 6) % 7 gives 0 for Monday, 2 for
        /// Wednesday and 6 for Sunday. The month case starts on the 1st, and "3months" uses
        /// AddMonths, which clamps the day, so 31 May becomes the end of February.
        /// </summary>
        private void SetDatePreset(string preset)
        {
            _selectedDatePreset = preset;
            DateRange = preset switch
            {
                "today" => new DateRange(DateTime.Today, DateTime.Today),
                "week" => new DateRange(DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7)), DateTime.Today),
                "month" => new DateRange(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today),
                "3months" => new DateRange(DateTime.Today.AddMonths(-3), DateTime.Today),
                _ => DateRange
            };
        }

        /// <summary>
        /// Starts all requests before awaiting any, so they run concurrently. If any of them fails,
        /// Task.WhenAll throws before the assignments below run, so none of the three lists is
        /// updated and only a snackbar reports the error.
        /// </summary>
        private async Task LoadMetadata()
        {
            try
            {
                var wfClient = ClientFactory.CreateClient("workflow");
                var userClient = ClientFactory.CreateClient("identity");

                var wfTask = wfClient.GetFromJsonAsync<List<WorkflowDefinitionDto>>("/api/workflow-definitions");
                var userTask = userClient.GetFromJsonAsync<List<UserDto>>("/api/users");
                Task<List<FendaVio.Shared.Models.Tenant>?>? tenantTask = null;

                if (isSuperAdmin)
                {
                    tenantTask = userClient.GetFromJsonAsync<List<FendaVio.Shared.Models.Tenant>>("/api/identity/tenants");
                }

                if (tenantTask != null)
                    await Task.WhenAll(wfTask, userTask, tenantTask);
                else
                    await Task.WhenAll(wfTask, userTask);

                // These awaits only unwrap tasks that have already completed; a null JSON body
                // becomes an empty list.
                Workflows = await wfTask ?? new();
                Users = await userTask ?? new();
                if (tenantTask != null) Tenants = await tenantTask ?? new();
            }
            catch (Exception ex)
            {
                Snackbar.Add("Meta veri yüklenirken hata: " + ex.Message, Severity.Error);
            }
        }

        /// <summary>
        /// An empty search term returns every tenant. Otherwise it does a case-insensitive
        /// substring match on the name, for example "acme" matches "ACME Ltd". The work is
        /// synchronous even though the method is async.
        /// </summary>
        private async Task<IEnumerable<FendaVio.Shared.Models.Tenant>> SearchTenants(string value, CancellationToken token)
        {
            if (string.IsNullOrEmpty(value)) return Tenants;
            return Tenants.Where(t => t.Name.Contains(value, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Setting _loading before the first await matters: Blazor re-renders at that await, so the
        /// grid shows its loading state while the POST is in flight.
        /// </summary>
        private async Task LoadData()
        {
            _loading = true;
            try
            {
                var client = ClientFactory.CreateClient("reporting");
                // The picker's range is copied here, so a range picked after the last search only
                // takes effect on the next call.
                Filter.StartDate = DateRange.Start;
                Filter.EndDate = DateRange.End;

                var response = await client.PostAsJsonAsync("/api/reports/details", Filter);
                if (response.IsSuccessStatusCode)
                {
                    // A success response with a null body gives an empty list, which disables
                    // export and hides the summary.
                    ReportItems = await response.Content.ReadFromJsonAsync<List<DetailedReportItemDto>>() ?? new();
                }
                else
                {
                    Snackbar.Add("Rapor verileri alınamadı.", Severity.Error);
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add("Rapor yüklenirken hata: " + ex.Message, Severity.Error);
            }
            finally
            {
                // Cleared in finally so the grid leaves its loading state after success, an error
                // status or an exception alike.
                _loading = false;
            }
        }

        /// <summary>
        /// Sets the item before opening the dialog so its first render already has the row's data.
        /// </summary>
        private void OnRowClick(DataGridRowClickEventArgs<DetailedReportItemDto> args)
        {
            _selectedItem = args.Item;
            _detailDialogOpen = true;
        }

        /// <summary>
        /// Builds a semicolon-separated file with a fixed header and one line per loaded row.
        /// Status uses the same display text as the grid, and an empty CompletedAt becomes an empty
        /// field. Date fields are written without quoting because their format contains no
        /// separators.
        /// </summary>
        private async Task ExportCsv()
        {
            if (!ReportItems.Any()) return;
            var sb = new StringBuilder();
            sb.AppendLine("Akış Adı;Başlatan;Başlama;Bitiş;Durum;Mevcut Adım");
            foreach (var item in ReportItems)
            {
                sb.AppendLine($"{Csv(item.WorkflowName)};{Csv(item.InitiatorName)};{item.StartedAt:dd.MM.yyyy HH:mm};{item.CompletedAt?.ToString("dd.MM.yyyy HH:mm") ?? ""};{GetStatusText(item.Status)};{Csv(item.CurrentStep)}");
            }
            var csvContent = sb.ToString();
            // Quotes a field only if it holds a semicolon, a quote or a line break, and doubles
            // inner quotes: A;B becomes "A;B" and x"y becomes "x""y". Null becomes an empty field,
            // and the local function may be declared after its use.
            static string Csv(string? value) => value?.IndexOfAny([';', '"', '\r', '\n']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value ?? "";
            // Base64 lets the UTF-8 text go into a data URL without escaping quotes or line
            // breaks.
            var bytes = System.Text.Encoding.UTF8.GetBytes(csvContent);
            var base64 = Convert.ToBase64String(bytes);

            // The doubled braces become a literal JavaScript block. The script creates a link to
            // the data URL, names the file from the current local time in yyyyMMdd_HHmm form and
            // clicks it to start the download.
            await JS.InvokeVoidAsync("eval", $"{{ var a=document.createElement('a'); a.href='data:text/csv;charset=utf-8;base64,{base64}'; a.download='rapor_{DateTime.Now:yyyyMMdd_HHmm}.csv'; a.click(); }}");
        }

        /// <summary>
        /// Maps status codes to theme colours; any code not listed falls back to Color.Default.
        /// </summary>
        private Color GetStatusColor(string status) => status switch
        {
            "Completed" => Color.Success,
            "Running" => Color.Info,
            "Failed" => Color.Error,
            "Cancelled" => Color.Warning,
            "Suspended" => Color.Dark,
            _ => Color.Default
        };

        /// <summary>
        /// "Suspended" and any unknown code share the same neutral badge style.
        /// </summary>
        private string GetStatusBadgeClass(string status) => status switch
        {
            "Completed" => "bg-success/10 text-success border border-success/20",
            "Running" => "bg-info/10 text-info border border-info/20",
            "Failed" => "bg-error/10 text-error border border-error/20",
            "Cancelled" => "bg-warning/10 text-warning border border-warning/20",
            "Suspended" => "bg-surface-container-highest text-on-surface-variant border border-outline-variant/20",
            _ => "bg-surface-container-highest text-on-surface-variant border border-outline-variant/20"
        };

        /// <summary>
        /// Four codes come from the localizer and "Suspended" has fixed text; any other code is
        /// shown unchanged in both the grid and the CSV.
        /// </summary>
        private string GetStatusText(string status) => status switch
        {
            "Completed" => Loc["AppRepDet_StatCompleted"],
            "Running" => Loc["AppRepDet_StatRunning"],
            "Failed" => Loc["AppRepDet_StatFailed"],
            "Cancelled" => Loc["AppRepDet_StatCancelled"],
            "Suspended" => "Askıda",
            _ => status
        };

        /// <summary>
        /// Under an hour it shows whole minutes (0.5 becomes "30 dk"), under a day tenths of hours
        /// (3.5 becomes "3.5 saat"), and beyond that days (36 becomes "1.5 gün"). Negative input
        /// lands in the minutes branch, and the number format follows the current culture's decimal
        /// separator.
        /// </summary>
        private string FormatDuration(double hours)
        {
            if (hours < 1) return $"{hours * 60:F0} dk";
            if (hours < 24) return $"{hours:F1} saat";
            return $"{hours / 24:F1} gün";
        }
    }
}
