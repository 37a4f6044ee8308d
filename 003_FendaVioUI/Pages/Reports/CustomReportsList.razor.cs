/*
 * Shows the custom reports the signed-in user may see and lets the user open them and, for reports
 * they created, edit, share or delete them. OnInitializedAsync reads the user id, tenant id and
 * roles from the authentication state, then asks the reporting API for the list and stores it in
 * `reports`. BuildRenderTree reads that field and shows a spinner while it is null, an empty state
 * when it holds no items, or a grid of cards otherwise. Ownership is decided for each card by
 * comparing the report's creator with the current user id, and only owned cards get the badge and
 * the edit, share and delete buttons. DeleteReport asks for confirmation, calls the API and, on
 * success, drops the report from the local list so the card disappears without a reload.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Resources;
using FendaVio.UI.Dialogs.Reports;
using System.Net.Http.Json;
using System.Security.Claims;
using Microsoft.Extensions.Localization;

namespace FendaVio.UI.Pages.Reports
{
    [Authorize]
    [Route("/reports/custom")] 
    public class CustomReportsList : ComponentBase
    {
        [Inject] private IStringLocalizer<SharedResource> Loc { get; set; }
        [Inject] private ISnackbar Snackbar { get; set; }
        [Inject] private IDialogService DialogService { get; set; }
        [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; }
        [Inject] private NavigationManager Navigation { get; set; }
        [Inject] private IHttpClientFactory ClientFactory { get; set; }

        /// <summary>
        /// Null means "not loaded yet" and drives the spinner; an empty list means "loaded, nothing
        /// to show". The load error path sets it to an empty list, so a failed request ends in the
        /// empty state rather than an endless spinner.
        /// </summary>
        private List<CustomReportDto>? reports;
        /// <summary>
        /// Both ids stay Guid.Empty when the matching claim is missing or not a valid GUID. That
        /// value is still sent in the API query strings.
        /// </summary>
        private Guid CurrentUserId = Guid.Empty;
        private Guid CurrentTenantId = Guid.Empty;

        /// <summary>
        /// The render tree is built by hand, so every sequence number is tied to a fixed source
        /// position. Inside the foreach the same numbers repeat for each card, which is how
        /// Blazor's diffing expects loops. Renumbering or reusing a number elsewhere would break
        /// that diffing.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // PageTitle takes its text as a ChildContent render fragment, so the localized title
            // is written through a nested builder.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
            {
                titleBuilder.AddContent(2, Loc["AppRepList_Title"].Value);
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n\n");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "space-y-8 pb-20");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "flex flex-col md:flex-row md:items-center justify-between gap-6 border-b border-outline-variant/10 pb-6");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "flex items-center gap-4.5");
            builder.AddMarkupContent(10, "<div class=\"w-14 h-14 rounded-2xl bg-primary/10 text-primary flex items-center justify-center shadow-inner\"><span class=\"material-symbols-outlined text-[28px] font-bold\">design_services</span></div>\n            ");
            builder.OpenElement(11, "div");
            builder.OpenElement(12, "h1");
            builder.AddAttribute(13, "class", "font-headline text-2xl font-black text-on-surface tracking-tight");
            builder.AddContent(14, Loc["AppRepList_Header"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n                ");
            builder.OpenElement(16, "p");
            builder.AddAttribute(17, "class", "text-xs text-on-surface-variant mt-1 font-semibold tracking-wide uppercase opacity-75");
            builder.AddContent(18, Loc["AppRepList_Desc"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(19, "\n        ");
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "flex items-center gap-3");
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "class", "px-5 py-2.5 bg-primary text-on-primary rounded-xl text-xs font-bold flex items-center hover:bg-primary/90 transition-all duration-300 shadow-md hover:shadow-lg hover:scale-[1.02] active:scale-95");
            // With no id in the path the designer is opened for a new report. The edit button
            // further down appends the report id instead.
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/reports/designer")));
            builder.AddMarkupContent(25, "<span class=\"material-symbols-outlined mr-2 text-[18px]\">add</span>\n                ");
            builder.AddContent(26, Loc["AppRepList_BtnNew"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The three branches match the states of `reports`: null before loading finishes,
            // empty after a load that returned nothing or failed, and filled otherwise.
            if (reports == null)
            {
                builder.AddMarkupContent(27, "<div class=\"flex justify-center py-20\"><div class=\"w-10 h-10 border-4 border-primary border-t-transparent rounded-full animate-spin\"></div></div>");
            }
            else if (!reports.Any())
            {
                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "flex flex-col justify-center items-center py-20 opacity-50 bg-surface-container-low dark:bg-[#1e1e1e] rounded-3xl border border-outline-variant/10 shadow-sm");
                builder.AddMarkupContent(30, "<span class=\"material-symbols-outlined text-[48px] mb-4 text-on-surface-variant\">search_off</span>\n            ");
                builder.OpenElement(31, "span");
                builder.AddAttribute(32, "class", "text-sm font-bold uppercase tracking-widest text-on-surface-variant");
                builder.AddContent(33, Loc["AppRepList_NoData"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(34, "\n            ");
                builder.OpenElement(35, "button");
                builder.AddAttribute(36, "class", "mt-4 px-4 py-2 bg-surface-container text-on-surface rounded-lg text-xs font-bold border border-outline-variant/20 hover:bg-surface-container-high transition-all");
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/reports/designer")));
                builder.AddContent(38, Loc["AppRepList_BtnFirst"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "grid grid-cols-1 md:grid-cols-2 xl:grid-cols-3 gap-6");
                foreach (var report in reports)
                {
                    // Computed once per card and used twice, for the owner badge and for the row
                    // of edit, share and delete buttons. The delete request also sends the user
                    // id, and DeleteReport handles a Forbidden reply separately.
                    bool isOwner = report.CreatedBy == CurrentUserId;

                    builder.OpenElement(41, "div");
                    builder.AddAttribute(42, "class", "bg-surface-container-low dark:bg-[#1e1e1e] rounded-3xl border border-outline-variant/10 shadow-[0_12px_40px_rgba(0,0,0,0.03)] dark:shadow-[0_12px_40px_rgba(0,0,0,0.25)] relative overflow-hidden group transition-all duration-300 hover:-translate-y-1 hover:shadow-lg flex flex-col h-full");
                    builder.AddMarkupContent(43, "<div class=\"absolute inset-0 bg-gradient-to-br from-primary-container/5 to-transparent opacity-0 group-hover:opacity-100 transition-opacity duration-500\"></div>\n                    \n                    ");

                    builder.OpenElement(44, "div");
                    builder.AddAttribute(45, "class", "p-6 flex-grow flex flex-col relative z-10");
                    builder.OpenElement(46, "div");
                    builder.AddAttribute(47, "class", "flex justify-between items-start mb-4");
                    builder.OpenElement(48, "div");
                    builder.AddAttribute(49, "class", "w-12 h-12 rounded-2xl bg-secondary/10 text-secondary flex items-center justify-center border border-secondary/15 shadow-inner");
                    builder.OpenElement(50, "span");
                    builder.AddAttribute(51, "class", "material-symbols-outlined");
                    builder.AddAttribute(52, "style", "font-variation-settings: 'FILL' 1;");
                    // The icon is chosen from the enum value's name. Any name containing "Chart"
                    // gets the pie icon and every other name gets the table icon. The check is
                    // case-sensitive, so a name with lowercase "chart" would fall to the table
                    // icon.
                    builder.AddContent(53, report.VisualType.ToString().Contains("Chart") ? "pie_chart" : "table_chart");
                    builder.CloseElement();
                    builder.CloseElement();
                    if (isOwner)
                    {
                        builder.OpenElement(54, "span");
                        builder.AddAttribute(55, "class", "px-2.5 py-1 rounded-full bg-primary/10 text-primary text-[10px] font-bold uppercase tracking-widest border border-primary/20");
                        builder.AddContent(56, Loc["AppRepList_BadgeOwner"].Value);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(57, "\n                        \n                        ");
                    builder.OpenElement(58, "h3");
                    builder.AddAttribute(59, "class", "text-lg font-bold text-on-surface mb-2 tracking-tight group-hover:text-primary transition-colors");
                    builder.AddContent(60, report.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(61, "\n                        ");
                    builder.OpenElement(62, "p");
                    builder.AddAttribute(63, "class", "text-sm text-on-surface-variant line-clamp-2 mb-4");
                    // Null, empty and whitespace-only descriptions all fall back to the localized
                    // placeholder text.
                    builder.AddContent(64, string.IsNullOrWhiteSpace(report.Description) ? Loc["AppRepList_NoDesc"].Value : report.Description);
                    builder.CloseElement();
                    builder.AddMarkupContent(65, "\n                        \n                        ");
                    builder.OpenElement(66, "div");
                    builder.AddAttribute(67, "class", "mt-auto flex flex-wrap gap-2");
                    builder.OpenElement(68, "span");
                    builder.AddAttribute(69, "class", "inline-flex items-center gap-1.5 px-2.5 py-1 rounded bg-surface-container text-on-surface-variant border border-outline-variant/20 text-[10px] font-bold uppercase tracking-wider");
                    builder.AddMarkupContent(70, "<span class=\"material-symbols-outlined text-[14px]\">source</span> ");
                    // The data source and visual type are shown by their enum names as they are,
                    // not through the localizer.
                    builder.AddContent(71, report.DataSourceType.ToString());
                    builder.CloseElement();
                    builder.AddMarkupContent(72, "\n                            ");
                    builder.OpenElement(73, "span");
                    builder.AddAttribute(74, "class", "inline-flex items-center gap-1.5 px-2.5 py-1 rounded bg-surface-container text-on-surface-variant border border-outline-variant/20 text-[10px] font-bold uppercase tracking-wider");
                    builder.AddMarkupContent(75, "<span class=\"material-symbols-outlined text-[14px]\">visibility</span> ");
                    builder.AddContent(76, report.VisualType.ToString());
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(77, "\n                    \n                    ");

                    builder.OpenElement(78, "div");
                    builder.AddAttribute(79, "class", "px-6 py-4 border-t border-outline-variant/10 bg-surface-container/30 flex items-center justify-between relative z-10");
                    builder.OpenElement(80, "button");
                    builder.AddAttribute(81, "class", "px-4 py-2 bg-surface-container text-on-surface rounded-lg text-xs font-bold border border-outline-variant/20 hover:bg-surface-container-high hover:text-primary transition-all flex items-center group/btn");
                    // The lambda captures the foreach variable, which is a fresh variable on each
                    // iteration. Because of that, each card's button navigates to its own report
                    // id.
                    builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo($"/reports/view/{report.Id}")));
                    builder.AddMarkupContent(83, "\n                            Görüntüle\n                            ");
                    builder.AddMarkupContent(84, "<span class=\"material-symbols-outlined ml-1.5 text-[16px] group-hover/btn:translate-x-1 transition-transform\">arrow_forward</span>");
                    builder.CloseElement();
                    if (isOwner)
                    {
                        builder.OpenElement(85, "div");
                        builder.AddAttribute(86, "class", "flex items-center gap-2");
                        builder.OpenElement(87, "button");
                        builder.AddAttribute(88, "class", "w-8 h-8 rounded-lg flex items-center justify-center text-on-surface-variant hover:bg-surface-container-high hover:text-primary transition-colors");
                        builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo($"/reports/designer/{report.Id}")));
                        builder.AddAttribute(90, "title", Loc["AppRepList_TooltipEdit"].Value);
                        builder.AddMarkupContent(91, "<span class=\"material-symbols-outlined text-[18px]\">edit</span>");
                        builder.CloseElement();
                        builder.AddMarkupContent(92, "\n                                ");
                        builder.OpenElement(93, "button");
                        builder.AddAttribute(94, "class", "w-8 h-8 rounded-lg flex items-center justify-center text-on-surface-variant hover:bg-surface-container-high hover:text-secondary transition-colors");
                        // Only the share button opens the permission dialog, and only owned cards
                        // render it.
                        builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenPermissionDialog(report)));
                        builder.AddAttribute(96, "title", Loc["AppRepList_TooltipAuth"].Value);
                        builder.AddMarkupContent(97, "<span class=\"material-symbols-outlined text-[18px]\">share</span>");
                        builder.CloseElement();
                        builder.AddMarkupContent(98, "\n                                ");
                        builder.OpenElement(99, "button");
                        builder.AddAttribute(100, "class", "w-8 h-8 rounded-lg flex items-center justify-center text-on-surface-variant hover:bg-error/10 hover:text-error transition-colors");
                        // Deletion is confirmed inside DeleteReport, so a click alone does not
                        // remove anything.
                        builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteReport(report)));
                        builder.AddAttribute(102, "title", Loc["AppRepList_TooltipDelete"].Value);
                        builder.AddMarkupContent(103, "<span class=\"material-symbols-outlined text-[18px]\">delete</span>");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Runs once per component instance. The first render happens before the awaits complete,
        /// which is why `reports` is still null and the spinner shows. Blazor renders again when
        /// this task finishes.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                var authState = await AuthStateProvider.GetAuthenticationStateAsync();
                var user = authState.User;
                // The user id comes from the standard NameIdentifier claim. The tenant id comes
                // from a claim named "TenantId".
                var userIdStr = user.FindFirst(ClaimTypes.NameIdentifier)?.Value;
                var tenantIdStr = user.FindFirst("TenantId")?.Value;

                if (Guid.TryParse(userIdStr, out var uId)) CurrentUserId = uId;
                if (Guid.TryParse(tenantIdStr, out var tId)) CurrentTenantId = tId;

                // Each role claim becomes its own repeated query parameter, escaped with
                // Uri.EscapeDataString. For roles "Admin" and "Sales Team" this gives
                // "userRoles=Admin&userRoles=Sales%20Team".
                var rawRoles = user.FindAll(ClaimTypes.Role).Select(c => c.Value).ToList();
                string roleQuery = string.Join("&", rawRoles.Select(r => "userRoles=" + Uri.EscapeDataString(r)));
                // With no role claims the join yields an empty string. The parameter is then still
                // sent with an empty value, so the URL always carries a userRoles key.
                if (string.IsNullOrEmpty(roleQuery)) roleQuery = "userRoles=";

                // The relative request path below is resolved against the base address of this
                // named client.
                var client = ClientFactory.CreateClient("reporting");
                // GetFromJsonAsync throws on a non-success status code and on a body that is not
                // valid JSON for the list type. Both cases, as well as claim and network failures,
                // go to the catch below.
                reports = await client.GetFromJsonAsync<List<CustomReportDto>>($"/api/customreports?tenantId={CurrentTenantId}&userId={CurrentUserId}&{roleQuery}");
            }
            catch (Exception ex)
            {
                // The exception message goes to the console and into the snackbar text through the
                // {0} placeholder of the localized format.
                Console.WriteLine("Error loading reports: " + ex.Message);
                reports = new List<CustomReportDto>();
                Snackbar.Add(string.Format(Loc["Common_DataLoadError"], ex.Message), Severity.Error);
            }
        }

        /// <summary>
        /// The report's id and name are passed to the dialog as typed parameters. Escape closes the
        /// dialog, and it is shown large and full width.
        /// </summary>
        private async Task OpenPermissionDialog(CustomReportDto report)
        {
            var parameters = new DialogParameters<ReportPermissionDialog>
            {
                { x => x.ReportId, report.Id },
                { x => x.ReportName, report.Name }
            };
            
            var options = new DialogOptions
            {
                CloseOnEscapeKey = true,
                MaxWidth = MaxWidth.Large,
                FullWidth = true
            };

            // ShowAsync returns once the dialog is shown, not when it closes. The dialog result is
            // not read and the list is not reloaded afterwards.
            await DialogService.ShowAsync<ReportPermissionDialog>(Loc["AppRepList_AuthTitle"], parameters, options);
        }

        private async Task DeleteReport(CustomReportDto report)
        {
            // The message box yields true only when the yes button is pressed. Cancelling or
            // dismissing it gives a non-true result, so nothing is deleted then.
            bool? result = await DialogService.ShowMessageBoxAsync(
                Loc["AppRepList_DelTitle"],
                string.Format(Loc["AppRepList_DelConfirm"], report.Name),
                yesText: Loc["AppRepList_BtnYesDel"], cancelText: Loc["AppRepList_BtnCancel"]);

            if (result == true)
            {
                try
                {
                    var client = ClientFactory.CreateClient("reporting");
                    // The current user id travels in the query string next to the report id. The
                    // reply code decides which of the three branches below runs.
                    var response = await client.DeleteAsync($"/api/customreports/{report.Id}?userId={CurrentUserId}");

                    // Only a success status changes the local list. A Forbidden reply and any
                    // other failure code only show a message, so the card stays visible.
                    if (response.IsSuccessStatusCode)
                    {
                        Snackbar.Add(string.Format(Loc["AppRepList_MsgDelSuccess"], report.Name), Severity.Success);
                        // Removing the item from the in-memory list is enough to hide the card.
                        // The click handler is an EventCallback bound to this component, so Blazor
                        // re-renders after it completes without fetching the list again.
                        reports?.Remove(report);
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        // Forbidden gets its own message, apart from other failure codes.
                        Snackbar.Add(Loc["AppRepList_ErrForbidden"], Severity.Error);
                    }
                    else
                    {
                        Snackbar.Add(Loc["AppRepList_ErrDel"], Severity.Error);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the request itself, such as connection failures, land here.
                    // The localized prefix is followed by the exception message, and the list is
                    // left unchanged.
                    Snackbar.Add($"{Loc["AppRepList_ErrConn"]} {ex.Message}", Severity.Error);
                }
            }
        }
    }
}
