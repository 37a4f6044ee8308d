/*
 * Renders an authorized page that lists the workflow tasks assigned to the signed-in user or to
 * one of their roles, and lets them view, approve or reject each task. On first initialization it
 * subscribes to real-time notifications, reads the user's email and role claims, and loads tasks
 * from the "workflow" HTTP client. BuildRenderTree draws a header and then one of three states
 * from the Tasks field: loading when it is null, empty when it has no items, and otherwise stat
 * cards, tab and search controls, a desktop table and mobile cards. Both views read the
 * FilteredTasks property, which applies the selected tab and the search text. Approving or
 * rejecting opens a confirmation dialog, posts the decision and reloads the list. A matching
 * notification also reloads the list, and Dispose removes the subscription.
 */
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
using FendaVio.UI.Services;
using System.Net.Http.Json;
using System.Security.Claims;

namespace FendaVio.UI.Pages.Tasks;

/// <summary>
/// The page is reachable at /tasks and carries the Authorize attribute, so authorization-aware
/// routing asks for a signed-in user before it renders.
/// </summary>
[Authorize]
[Route("/tasks")]
public class MyTasks : ComponentBase, IDisposable
{
    /// <summary>
    /// Blazor fills these injected services before OnInitializedAsync runs. The default!
    /// initializer only silences nullable warnings, so none of them may be used from a constructor.
    /// </summary>
    [Inject] private RealTimeNotificationService RealTimeNotificationService { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private IHttpClientFactory ClientFactory { get; set; } = default!;

    /// <summary>
    /// Null means nothing has loaded yet, and BuildRenderTree shows the loading spinner for it. An
    /// empty list shows the "no tasks" panel instead. LoadTasks replaces the whole list each time
    /// it succeeds.
    /// </summary>
    private List<UserTaskDto>? Tasks;
    /// <summary>
    /// Set once in OnInitializedAsync, from the Email claim if there is one and from the identity
    /// name otherwise. The query string, the "assigned to me" count, the Personal filter, the card
    /// colours, the complete request and the notification match all compare against this value.
    /// </summary>
    private string CurrentUserEmail = "";
    /// <summary>
    /// Role claim values are sent to the API as repeated roles parameters and are matched against
    /// "role:"-prefixed notification keys.
    /// </summary>
    private string[] UserRoles = Array.Empty<string>();
    /// <summary>
    /// Raw text from the search box. FilteredTasks trims it before use, so a query of only
    /// whitespace filters nothing.
    /// </summary>
    private string _searchQuery = "";
    /// <summary>
    /// Holds one of "All", "Personal" or "Role", set by the tab buttons. FilteredTasks and the tab
    /// highlight compare against these exact strings, so a new tab needs a branch in both places.
    /// </summary>
    private string _selectedTab = "All";

    /// <summary>
    /// The render tree is built by hand. Each sequence number is a fixed literal per call site and
    /// rises in source order, so the renderer's diff can match frames between renders. Renumbering
    /// or computing them at run time would break that matching. The same numbers are reused on each
    /// loop iteration, which is allowed because they identify the source location, not the item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle takes its text through a ChildContent render fragment, so the localized title
        // is written by a nested builder lambda.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(2, Loc["Tasks_PageTitle"].Value)));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        // This outer div stays open until the final CloseElement at the end of the method. Every
        // branch below must leave its own elements balanced inside it.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "space-y-6 pb-20");

        // Header
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "flex flex-col md:flex-row md:items-end justify-between gap-4");
        builder.OpenElement(8, "div");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "flex items-center gap-3 mb-1");
        builder.AddMarkupContent(11, "<div class=\"w-8 h-8 rounded-lg bg-primary/10 flex items-center justify-center text-primary\"><span class=\"material-symbols-outlined text-[18px]\">assignment_turned_in</span></div>\r\n                ");
        builder.OpenElement(12, "h1");
        builder.AddAttribute(13, "class", "font-headline text-3xl font-bold text-on-surface tracking-tight truncate max-w-2xl");
        builder.AddContent(14, Loc["Tasks_PendingTasks"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n            ");
        builder.OpenElement(16, "p");
        builder.AddAttribute(17, "class", "text-sm text-on-surface-variant mt-1 font-medium ml-11");
        builder.AddContent(18, Loc["Tasks_PendingTasksDesc"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Exactly one of three branches renders. Null Tasks shows the loading spinner, an empty
        // list shows the empty panel, and any other list shows the full task UI. A list that is
        // non-empty but filtered down to nothing still takes the third branch, and the "no match"
        // rows below handle it.
        if (Tasks == null)
        {
            // Loading state
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "flex flex-col items-center justify-center py-32 opacity-60");
            builder.AddMarkupContent(21, "<div class=\"w-10 h-10 border-4 border-primary border-t-transparent rounded-full animate-spin mb-4\"></div>\r\n            ");
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "text-xs font-bold uppercase tracking-widest text-on-surface-variant");
            builder.AddContent(24, Loc["Tasks_Loading"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (!Tasks.Any())
        {
            // Empty state
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "bg-surface-container-low dark:bg-white/5 rounded-3xl border border-outline-variant/10 p-16 text-center shadow-sm");
            builder.AddMarkupContent(27, "<div class=\"w-20 h-20 mx-auto bg-surface-container-highest dark:bg-white/5 rounded-full flex items-center justify-center mb-6 ring-8 ring-surface-container/30\"><span class=\"material-symbols-outlined text-4xl text-on-surface-variant/50\">task</span></div>\r\n            ");
            builder.OpenElement(28, "h3");
            builder.AddAttribute(29, "class", "text-lg font-bold text-on-surface mb-2");
            builder.AddContent(30, Loc["Tasks_NoTasks"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(31, "\r\n            ");
            builder.OpenElement(32, "p");
            builder.AddAttribute(33, "class", "text-xs text-on-surface-variant max-w-md mx-auto");
            builder.AddContent(34, Loc["Tasks_NoTasksDesc"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // These class strings are shared by the four stat cards so that the cards look the
            // same. They are only locals because they are used inside this branch alone.
            var cardClass = "p-5 rounded-2xl bg-surface-container-low dark:bg-white/5 border border-outline-variant/10 shadow-sm hover:shadow-md hover:scale-[1.01] transition-all duration-300 flex flex-col sm:flex-row items-start sm:items-center gap-3 sm:gap-4";
            var cardLabelClass = "text-[10px] font-bold text-on-surface-variant opacity-60 block uppercase tracking-wider";
            var cardValueClass = "text-xl font-black text-on-surface block mt-0.5";
            // Counts tasks created within the last 24 hours. CreatedAt is treated as UTC whatever
            // its Kind. For example, a task created 23.5 hours before now counts and one created
            // 24.5 hours before does not. The value drives both the fourth card's number and its
            // pulsing dot.
            var freshCount = Tasks.Count(t => (DateTime.UtcNow - DateTime.SpecifyKind(t.CreatedAt, DateTimeKind.Utc)).TotalHours <= 24);

            // Stat cards
            builder.OpenElement(35, "div");
            // The grid shows two columns on small screens and four from the lg breakpoint, so the
            // four cards form two rows or one.
            builder.AddAttribute(36, "class", "grid grid-cols-2 lg:grid-cols-4 gap-4");

            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", cardClass);
            builder.AddMarkupContent(39, "<div class=\"w-10 h-10 rounded-xl flex items-center justify-center bg-primary/10 text-primary shrink-0\"><span class=\"material-symbols-outlined text-xl\">assignment</span></div>\r\n                ");
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "min-w-0");
            builder.OpenElement(42, "span");
            builder.AddAttribute(43, "class", cardLabelClass);
            builder.AddContent(44, Loc["Tasks_TotalTasks"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(45, "\r\n                    ");
            builder.OpenElement(46, "span");
            builder.AddAttribute(47, "class", cardValueClass);
            // The total is the count of the unfiltered list. It ignores the selected tab and the
            // search text.
            builder.AddContent(48, Tasks.Count);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(49, "\r\n            \r\n            ");

            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", cardClass);
            builder.AddMarkupContent(52, "<div class=\"w-10 h-10 rounded-xl flex items-center justify-center bg-success/10 text-success shrink-0\"><span class=\"material-symbols-outlined text-xl\">person</span></div>\r\n                ");
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "min-w-0");
            builder.OpenElement(55, "span");
            builder.AddAttribute(56, "class", cardLabelClass);
            builder.AddContent(57, Loc["Tasks_AssignedToMe"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(58, "\r\n                    ");
            builder.OpenElement(59, "span");
            builder.AddAttribute(60, "class", cardValueClass);
            // This is an exact, case-sensitive match between AssignedTo and the user's email. It
            // is the same test the Personal tab uses, so this card's number equals the Personal
            // tab's row count when the search box is empty.
            builder.AddContent(61, Tasks.Count(t => t.AssignedTo == CurrentUserEmail));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(62, "\r\n            \r\n            ");

            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", cardClass);
            builder.AddMarkupContent(65, "<div class=\"w-10 h-10 rounded-xl flex items-center justify-center bg-warning/10 text-warning shrink-0\"><span class=\"material-symbols-outlined text-xl\">group</span></div>\r\n                ");
            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "min-w-0");
            builder.OpenElement(68, "span");
            builder.AddAttribute(69, "class", cardLabelClass);
            builder.AddContent(70, Loc["Tasks_AssignedToMyRoles"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(71, "\r\n                    ");
            builder.OpenElement(72, "span");
            builder.AddAttribute(73, "class", cardValueClass);
            // Counts every task whose assignee starts with "role:" in any letter case. It does not
            // check which roles the user holds, and it matches the Role tab's filter.
            builder.AddContent(74, Tasks.Count(t => t.AssignedTo != null && t.AssignedTo.StartsWith("role:", StringComparison.OrdinalIgnoreCase)));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(75, "\r\n            \r\n            ");

            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", cardClass);
            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "w-10 h-10 rounded-xl flex items-center justify-center bg-error/10 text-error shrink-0 relative");
            builder.AddMarkupContent(80, "<span class=\"material-symbols-outlined text-xl\">campaign</span>");
            // The two dot spans render only when at least one fresh task exists. The animated span
            // sits on top of the static one at the same position.
            if (freshCount > 0)
            {
                builder.AddMarkupContent(81, "<span class=\"absolute top-1.5 right-1.5 w-2 h-2 bg-error rounded-full animate-ping\"></span>\r\n                        <span class=\"absolute top-1.5 right-1.5 w-2 h-2 bg-error rounded-full\"></span>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(82, "\r\n                ");
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "min-w-0");
            builder.OpenElement(85, "span");
            builder.AddAttribute(86, "class", cardLabelClass);
            builder.AddContent(87, Loc["Tasks_FreshTasks"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(88, "\r\n                    ");
            builder.OpenElement(89, "span");
            builder.AddAttribute(90, "class", cardValueClass);
            builder.AddContent(91, freshCount);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Tabs and search
            var inactiveTabClass = "text-on-surface-variant hover:bg-surface-container-high dark:hover:bg-white/5";

            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "class", "flex flex-col lg:flex-row gap-4 justify-between items-stretch lg:items-center");
            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "flex items-center gap-1.5 p-1 bg-surface-container-low dark:bg-white/5 border border-outline-variant/10 rounded-xl max-w-full overflow-x-auto hide-scrollbar shrink-0");

            builder.OpenElement(96, "button");
            // Each tab's EventCallback has this component as its receiver. After the lambda sets
            // _selectedTab, ComponentBase re-renders, and FilteredTasks and the highlight classes
            // pick up the new value. No explicit StateHasChanged call is needed here.
            builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _selectedTab = "All"; }));
            // The active tab gets a colour class of its own, and every other tab shares
            // inactiveTabClass.
            builder.AddAttribute(98, "class", "px-4 py-2 rounded-lg text-xs font-bold transition-all " + (_selectedTab == "All" ? "bg-primary text-on-primary shadow-sm" : inactiveTabClass));
            builder.AddContent(99, Loc["Tasks_FilterAll"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(100, "\r\n                ");

            builder.OpenElement(101, "button");
            builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _selectedTab = "Personal"; }));
            builder.AddAttribute(103, "class", "px-4 py-2 rounded-lg text-xs font-bold transition-all " + (_selectedTab == "Personal" ? "bg-success text-white shadow-sm" : inactiveTabClass));
            builder.AddContent(104, Loc["Tasks_FilterPersonal"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(105, "\r\n                ");

            builder.OpenElement(106, "button");
            builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _selectedTab = "Role"; }));
            builder.AddAttribute(108, "class", "px-4 py-2 rounded-lg text-xs font-bold transition-all " + (_selectedTab == "Role" ? "bg-warning text-on-warning shadow-sm" : inactiveTabClass));
            builder.AddContent(109, Loc["Tasks_FilterRole"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(110, "\r\n\r\n            \r\n            ");

            builder.OpenElement(111, "div");
            builder.AddAttribute(112, "class", "relative flex-1 lg:max-w-xs");
            builder.AddMarkupContent(113, "<span class=\"material-symbols-outlined absolute left-3.5 top-1/2 -translate-y-1/2 text-on-surface-variant/40 text-sm shrink-0\">search</span>\r\n                ");
            builder.OpenElement(114, "input");
            builder.AddAttribute(115, "class", "w-full bg-surface-container-low dark:bg-white/5 text-on-surface border border-outline-variant/10 focus:ring-2 focus:ring-primary/20 pl-10 pr-4 py-2.5 text-xs transition-all rounded-xl placeholder:text-on-surface-variant/40");
            builder.AddAttribute(116, "placeholder", Loc["Tasks_SearchPlaceholder"].Value);
            builder.AddAttribute(117, "type", "text");
            // The value is bound one way from _searchQuery. The oninput handler then fires on
            // every keystroke, not only on blur, so the lists filter while the user types.
            builder.AddAttribute(118, "value", _searchQuery);
            builder.AddAttribute(119, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearchChanged));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Desktop table
            builder.OpenElement(120, "div");
            // The desktop table and the mobile cards are both always in the DOM. CSS shows only
            // one of them, at or above the md breakpoint or below it. Any change to actions or
            // columns has to be made in both blocks.
            builder.AddAttribute(121, "class", "hidden md:block bg-surface-container-low dark:bg-white/5 rounded-2xl border border-outline-variant/10 shadow-[0_8px_30px_rgb(0,0,0,0.02)] overflow-hidden");
            builder.OpenElement(122, "div");
            builder.AddAttribute(123, "class", "overflow-x-auto");
            builder.OpenElement(124, "table");
            builder.AddAttribute(125, "class", "w-full text-left border-collapse");
            builder.OpenElement(126, "thead");
            builder.OpenElement(127, "tr");
            builder.AddAttribute(128, "class", "text-on-surface-variant text-[10px] font-bold uppercase tracking-widest border-b border-outline-variant/10 bg-surface-container-low/50");
            builder.OpenElement(129, "th");
            builder.AddAttribute(130, "class", "px-6 py-4");
            builder.AddContent(131, Loc["Tasks_ColTemplate"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(132, "\r\n                            ");
            builder.OpenElement(133, "th");
            builder.AddAttribute(134, "class", "px-6 py-4");
            builder.AddContent(135, Loc["Tasks_ColDescription"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(136, "\r\n                            ");
            builder.OpenElement(137, "th");
            builder.AddAttribute(138, "class", "px-6 py-4");
            builder.AddContent(139, Loc["Tasks_ColAssignee"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(140, "\r\n                            ");
            builder.OpenElement(141, "th");
            builder.AddAttribute(142, "class", "px-6 py-4");
            builder.AddContent(143, Loc["Tasks_ColWaitTime"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(144, "\r\n                            ");
            builder.OpenElement(145, "th");
            builder.AddAttribute(146, "class", "px-6 py-4");
            builder.AddContent(147, Loc["Tasks_ColArrivalDate"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(148, "\r\n                            ");
            builder.OpenElement(149, "th");
            builder.AddAttribute(150, "class", "px-6 py-4 text-right");
            builder.AddContent(151, Loc["Tasks_ColActions"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(152, "\r\n                    ");
            builder.OpenElement(153, "tbody");
            builder.AddAttribute(154, "class", "divide-y divide-outline-variant/5");

            // FilteredTasks is a computed property, not a cached list. The Any checks and foreach
            // loops in both views build and run the filter query again each time, four evaluations
            // per render in all.
            if (!FilteredTasks.Any())
            {
                builder.OpenElement(155, "tr");
                builder.OpenElement(156, "td");
                // The colspan of 6 has to match the six header cells above so that the "no match"
                // row spans the whole table.
                builder.AddAttribute(157, "colspan", "6");
                builder.AddAttribute(158, "class", "px-6 py-12 text-center text-on-surface-variant opacity-60");
                builder.AddMarkupContent(159, "<span class=\"material-symbols-outlined text-3xl mb-2 block\">search_off</span>\r\n                                    ");
                builder.OpenElement(160, "p");
                builder.AddAttribute(161, "class", "text-xs font-bold");
                builder.AddContent(162, Loc["Tasks_NoTasksMatch"].Value);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // Rows come out newest first because FilteredTasks orders by CreatedAt in
                // descending order.
                foreach (var task in FilteredTasks)
                {
                    // ToLocalTime treats a DateTime of Unspecified kind as UTC and converts it to
                    // the local zone of the process that renders. A value already of Local kind is
                    // returned unchanged. The date and time cells below both use this one
                    // converted value.
                    var localCreated = task.CreatedAt.ToLocalTime();

                    builder.OpenElement(163, "tr");
                    builder.AddAttribute(164, "class", "hover:bg-surface-container-lowest/30 dark:hover:bg-white/2 transition-all duration-300 group");

                    builder.OpenElement(165, "td");
                    builder.AddAttribute(166, "class", "px-6 py-4");
                    builder.OpenElement(167, "div");
                    builder.AddAttribute(168, "class", "font-bold text-on-surface flex items-center gap-2 group-hover:text-primary transition-colors");
                    builder.AddMarkupContent(169, "<span class=\"w-1.5 h-1.5 rounded-full bg-primary animate-pulse\"></span>\r\n                                            ");
                    // A null definition name shows as "-". The description cell below passes the
                    // value straight to AddContent, which renders nothing for null.
                    builder.AddContent(170, task.DefinitionName ?? "-");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(171, "\r\n                                    ");

                    builder.OpenElement(172, "td");
                    builder.AddAttribute(173, "class", "px-6 py-4");
                    builder.OpenElement(174, "span");
                    builder.AddAttribute(175, "class", "truncate block max-w-[220px] text-xs font-semibold text-on-surface-variant/80");
                    builder.AddContent(176, task.Description);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(177, "\r\n                                    ");

                    builder.OpenElement(178, "td");
                    builder.AddAttribute(179, "class", "px-6 py-4");
                    builder.OpenElement(180, "div");
                    builder.AddAttribute(181, "class", "inline-flex items-center gap-1.5 px-2.5 py-1 rounded-full bg-surface-container-highest dark:bg-white/5 border border-outline-variant/10 text-[10px] font-bold text-on-surface-variant");
                    builder.AddMarkupContent(182, "<span class=\"material-symbols-outlined text-[13px]\">person</span>\r\n                                            ");
                    // Role assignments show with a readable prefix in place of "role:". Null or
                    // empty assignees show as "-".
                    builder.AddContent(183, GetAssigneeText(task.AssignedTo));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(184, "\r\n                                    ");

                    builder.OpenElement(185, "td");
                    builder.AddAttribute(186, "class", "px-6 py-4");
                    builder.OpenElement(187, "span");
                    builder.AddAttribute(188, "class", "inline-flex items-center px-2 py-0.5 rounded-full text-[9px] font-bold uppercase tracking-wider bg-warning/10 text-warning border border-warning/20");
                    builder.AddMarkupContent(189, "<span class=\"material-symbols-outlined text-[10px] mr-1\">schedule</span>\r\n                                            ");
                    // The wait-time badge is relative to the current UTC time and is recomputed
                    // only when the component re-renders. A notification, a tab click, a keystroke
                    // or a completion can trigger that.
                    builder.AddContent(190, GetTimeElapsedText(task.CreatedAt));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(191, "\r\n                                    ");

                    builder.OpenElement(192, "td");
                    builder.AddAttribute(193, "class", "px-6 py-4 whitespace-nowrap");
                    builder.OpenElement(194, "div");
                    builder.AddAttribute(195, "class", "flex flex-col");
                    builder.OpenElement(196, "span");
                    builder.AddAttribute(197, "class", "text-on-surface font-semibold text-xs");
                    // The date and the time go into separate spans so the time can sit in a
                    // smaller, faded line under the date.
                    builder.AddContent(198, localCreated.ToString("dd MMM yyyy"));
                    builder.CloseElement();
                    builder.AddMarkupContent(199, "\r\n                                            ");
                    builder.OpenElement(200, "span");
                    builder.AddAttribute(201, "class", "text-[9px] font-bold uppercase opacity-60");
                    builder.AddContent(202, localCreated.ToString("HH:mm"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(203, "\r\n                                    ");

                    builder.OpenElement(204, "td");
                    builder.AddAttribute(205, "class", "px-6 py-4 text-right");
                    builder.OpenElement(206, "div");
                    builder.AddAttribute(207, "class", "flex items-center justify-end gap-1.5");

                    builder.OpenElement(208, "button");
                    // The foreach variable is a fresh variable on each iteration, so every row's
                    // lambdas capture their own task and act on that row's Id.
                    builder.AddAttribute(209, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo($"/tasks/view/{task.Id}")));
                    builder.AddAttribute(210, "class", "w-7.5 h-7.5 rounded-xl hover:bg-surface-container-highest dark:hover:bg-white/5 flex items-center justify-center transition-all text-primary hover:scale-105 active:scale-95");
                    builder.AddAttribute(211, "title", Loc["Tasks_TooltipView"].Value);
                    builder.AddMarkupContent(212, "<span class=\"material-symbols-outlined text-[16px]\">visibility</span>");
                    builder.CloseElement();
                    builder.AddMarkupContent(213, "\r\n                                            ");

                    builder.OpenElement(214, "button");
                    // Approve and Reject share CompleteTask and differ only in the boolean. Both
                    // open a confirmation dialog before anything is sent.
                    builder.AddAttribute(215, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CompleteTask(task.Id, true)));
                    builder.AddAttribute(216, "class", "w-7.5 h-7.5 rounded-xl bg-success/10 hover:bg-success/20 flex items-center justify-center transition-all text-success hover:scale-105 active:scale-95");
                    builder.AddAttribute(217, "title", Loc["Tasks_Approve"].Value);
                    builder.AddMarkupContent(218, "<span class=\"material-symbols-outlined text-[16px]\">check</span>");
                    builder.CloseElement();
                    builder.AddMarkupContent(219, "\r\n                                            ");

                    builder.OpenElement(220, "button");
                    builder.AddAttribute(221, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CompleteTask(task.Id, false)));
                    builder.AddAttribute(222, "class", "w-7.5 h-7.5 rounded-xl bg-error/10 hover:bg-error/20 flex items-center justify-center transition-all text-error hover:scale-105 active:scale-95");
                    builder.AddAttribute(223, "title", Loc["Tasks_Reject"].Value);
                    builder.AddMarkupContent(224, "<span class=\"material-symbols-outlined text-[16px]\">close</span>");
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Mobile cards
            builder.OpenElement(225, "div");
            // In the mobile list each task is a card. A card holds the same data and the same
            // three actions as a desktop row, with the action buttons labelled in text.
            builder.AddAttribute(226, "class", "block md:hidden space-y-4");

            if (!FilteredTasks.Any())
            {
                builder.OpenElement(227, "div");
                builder.AddAttribute(228, "class", "p-8 text-center bg-surface-container-low dark:bg-white/5 rounded-2xl border border-outline-variant/10 text-on-surface-variant opacity-60");
                builder.AddMarkupContent(229, "<span class=\"material-symbols-outlined text-2xl mb-1 block\">search_off</span>\r\n                    ");
                builder.OpenElement(230, "span");
                builder.AddAttribute(231, "class", "text-xs font-bold");
                builder.AddContent(232, Loc["Tasks_NoTasksMatch"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                foreach (var task in FilteredTasks)
                {
                    builder.OpenElement(233, "div");
                    // The left border colour uses the same exact email match as the Personal tab.
                    // Cards assigned to the user get the success colour, and every other card,
                    // role-assigned ones included, gets the warning colour.
                    builder.AddAttribute(234, "class", "bg-surface-container-low dark:bg-white/5 rounded-2xl border-l-4 " + (task.AssignedTo == CurrentUserEmail ? "border-l-success" : "border-l-warning") + " border-y border-r border-outline-variant/10 shadow-sm p-5 hover:shadow-md transition-shadow relative");

                    builder.OpenElement(235, "div");
                    builder.AddAttribute(236, "class", "absolute top-5 right-5");
                    builder.OpenElement(237, "span");
                    builder.AddAttribute(238, "class", "inline-flex items-center px-2 py-0.5 rounded-full text-[9px] font-bold uppercase tracking-wider bg-warning/10 text-warning border border-warning/20");
                    builder.AddMarkupContent(239, "<span class=\"material-symbols-outlined text-[10px] mr-1\">schedule</span>\r\n                                ");
                    builder.AddContent(240, GetTimeElapsedText(task.CreatedAt));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(241, "\r\n\r\n                        \r\n                        ");

                    builder.OpenElement(242, "h3");
                    builder.AddAttribute(243, "class", "text-sm font-bold text-on-surface flex items-center gap-2 pr-20");
                    builder.AddMarkupContent(244, "<span class=\"w-1.5 h-1.5 rounded-full bg-primary animate-pulse\"></span>\r\n                            ");
                    builder.AddContent(245, task.DefinitionName ?? "-");
                    builder.CloseElement();
                    builder.AddMarkupContent(246, "\r\n\r\n                        \r\n                        ");

                    builder.OpenElement(247, "p");
                    builder.AddAttribute(248, "class", "text-xs text-on-surface-variant/80 mt-2.5 font-semibold");
                    builder.AddContent(249, task.Description);
                    builder.CloseElement();
                    builder.AddMarkupContent(250, "\r\n\r\n                        \r\n                        ");

                    builder.OpenElement(251, "div");
                    builder.AddAttribute(252, "class", "flex flex-wrap gap-2 mt-4 items-center justify-between border-t border-outline-variant/5 pt-3");
                    builder.OpenElement(253, "div");
                    builder.AddAttribute(254, "class", "flex flex-col gap-1");
                    builder.OpenElement(255, "span");
                    builder.AddAttribute(256, "class", "text-[9px] font-bold uppercase tracking-wider text-on-surface-variant opacity-50");
                    builder.AddContent(257, Loc["Tasks_ColAssignee"].Value);
                    builder.CloseElement();
                    builder.AddMarkupContent(258, "\r\n                                ");
                    builder.OpenElement(259, "div");
                    builder.AddAttribute(260, "class", "inline-flex items-center gap-1.5 px-2 py-0.5 rounded-full bg-surface-container-highest dark:bg-white/5 text-[10px] font-bold text-on-surface-variant border border-outline-variant/10");
                    builder.AddMarkupContent(261, "<span class=\"material-symbols-outlined text-[12px]\">person</span>\r\n                                    ");
                    builder.AddContent(262, GetAssigneeText(task.AssignedTo));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(263, "\r\n                            \r\n                            ");
                    builder.OpenElement(264, "div");
                    builder.AddAttribute(265, "class", "flex flex-col gap-0.5 text-right");
                    builder.OpenElement(266, "span");
                    builder.AddAttribute(267, "class", "text-[9px] font-bold uppercase tracking-wider text-on-surface-variant opacity-50");
                    builder.AddContent(268, Loc["Tasks_AssignedTime"].Value);
                    builder.CloseElement();
                    builder.AddMarkupContent(269, "\r\n                                ");
                    builder.OpenElement(270, "span");
                    builder.AddAttribute(271, "class", "text-[10px] font-bold text-on-surface");
                    // The mobile card puts date and time in one string, while the desktop table
                    // splits them into two spans.
                    builder.AddContent(272, task.CreatedAt.ToLocalTime().ToString("dd MMM yyyy HH:mm"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(273, "\r\n\r\n                        \r\n                        ");

                    builder.OpenElement(274, "div");
                    builder.AddAttribute(275, "class", "grid grid-cols-3 gap-2 mt-4 pt-3 border-t border-outline-variant/5");

                    builder.OpenElement(276, "button");
                    // This navigates to the task's detail route built from its Guid, the same
                    // route as the desktop view button.
                    builder.AddAttribute(277, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo($"/tasks/view/{task.Id}")));
                    builder.AddAttribute(278, "class", "flex items-center justify-center gap-1.5 py-2.5 bg-surface-container-highest dark:bg-white/5 hover:bg-primary/10 hover:text-primary transition-all rounded-xl text-xs font-bold");
                    builder.AddMarkupContent(279, "<span class=\"material-symbols-outlined text-[15px]\">visibility</span>\r\n                                ");
                    builder.AddContent(280, Loc["Tasks_ActionView"].Value);
                    builder.CloseElement();
                    builder.AddMarkupContent(281, "\r\n                            ");

                    builder.OpenElement(282, "button");
                    builder.AddAttribute(283, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CompleteTask(task.Id, true)));
                    builder.AddAttribute(284, "class", "flex items-center justify-center gap-1.5 py-2.5 bg-success/15 hover:bg-success/20 text-success transition-all rounded-xl text-xs font-bold");
                    builder.AddMarkupContent(285, "<span class=\"material-symbols-outlined text-[15px]\">check</span>\r\n                                ");
                    builder.AddContent(286, Loc["Tasks_Approve"].Value);
                    builder.CloseElement();
                    builder.AddMarkupContent(287, "\r\n                            ");

                    builder.OpenElement(288, "button");
                    builder.AddAttribute(289, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CompleteTask(task.Id, false)));
                    builder.AddAttribute(290, "class", "flex items-center justify-center gap-1.5 py-2.5 bg-error/15 hover:bg-error/20 text-error transition-all rounded-xl text-xs font-bold");
                    builder.AddMarkupContent(291, "<span class=\"material-symbols-outlined text-[15px]\">close</span>\r\n                                ");
                    builder.AddContent(292, Loc["Tasks_Reject"].Value);
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        // This closes the outer div opened at the top. It runs for all three state branches.
        builder.CloseElement();
    }

    /// <summary>
    /// The handler is attached before the first await so that notifications arriving while tasks
    /// load are not missed. Tasks load only when the user is authenticated, and otherwise Tasks
    /// stays null.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        RealTimeNotificationService.OnNotificationReceived += HandleRealTimeNotification;

        // The authentication state is read once. CurrentUserEmail and UserRoles are not refreshed
        // later in the component's life.
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        var user = authState.User;
        if (user.Identity?.IsAuthenticated == true)
        {
            // The identity name is the fallback. An Email claim, when present, replaces it. With
            // neither, CurrentUserEmail is "" and matches only tasks with an empty assignee
            // string.
            CurrentUserEmail = user.Identity.Name ?? "";
            var emailClaim = user.FindFirst(c => c.Type == ClaimTypes.Email);
            if (emailClaim != null) CurrentUserEmail = emailClaim.Value;

            // All Role claims are collected, duplicates included, in claim order.
            UserRoles = user.FindAll(c => c.Type == ClaimTypes.Role).Select(c => c.Value).ToArray();

            await LoadTasks();
        }
    }

    /// <summary>
    /// Fetches the tasks for the current email and roles and replaces Tasks. It does not call
    /// StateHasChanged itself, so each caller relies on a re-render afterwards: the lifecycle after
    /// OnInitializedAsync, the event callback after CompleteTask, or the explicit call in the
    /// notification handler.
    /// </summary>
    private async Task LoadTasks()
    {
        try
        {
            // A client is created from the factory on each call and not kept in a field. The
            // factory manages the underlying handlers.
            var httpClient = ClientFactory.CreateClient("workflow");
            var queryParams = $"/api/user-tasks?userEmail={Uri.EscapeDataString(CurrentUserEmail)}";
            foreach (var role in UserRoles)
            {
                queryParams += $"&roles={Uri.EscapeDataString(role)}";
            }

            // Tasks is assigned only after a successful request. If the body is JSON null, Tasks
            // becomes null and the loading view shows again.
            Tasks = await httpClient.GetFromJsonAsync<List<UserTaskDto>>(queryParams);
        }
        catch (Exception ex)
        {
            // Any failure (network, HTTP status or JSON) is caught here and Tasks keeps its
            // previous value. On the first load it is still null, and after a completion it is
            // still the old list.
            Console.WriteLine("Error loading tasks: " + ex.Message);
            Snackbar.Add(Loc["Tasks_ErrorLoading"], Severity.Error);
        }
    }

    /// <summary>
    /// Builds a lazy query over Tasks on each access. The tab filter runs first, then the search
    /// filter, then a descending sort by CreatedAt. Nothing is cached, so changes to the fields are
    /// seen at once.
    /// </summary>
    private IEnumerable<UserTaskDto> FilteredTasks
    {
        get
        {
            // Before loading there is nothing to show. Returning an empty sequence lets callers
            // use Any and foreach without a null check.
            if (Tasks == null) return Enumerable.Empty<UserTaskDto>();

            IEnumerable<UserTaskDto> result = Tasks;

            // Filter by tab
            if (_selectedTab == "Personal")
            {
                // The Personal tab keeps only exact, case-sensitive matches with the user's email,
                // the same test as the "assigned to me" card.
                result = result.Where(t => t.AssignedTo == CurrentUserEmail);
            }
            else if (_selectedTab == "Role")
            {
                // The Role tab keeps any task with a "role:" prefix in any letter case, whichever
                // role it names. The "All" tab has no branch and keeps every task.
                result = result.Where(t => t.AssignedTo != null && t.AssignedTo.StartsWith("role:", StringComparison.OrdinalIgnoreCase));
            }

            // Filter by search query
            if (!string.IsNullOrWhiteSpace(_searchQuery))
            {
                // Trimming lets "  inv " match the same tasks as "inv". The whitespace-only case
                // has already been skipped by the IsNullOrWhiteSpace check.
                var query = _searchQuery.Trim();
                // A task matches if any of the three fields contains the query, ignoring case. For
                // example, "inv" matches a definition named "Invoice Approval". The null checks
                // let missing fields simply fail to match instead of throwing.
                result = result.Where(t =>
                    (t.DefinitionName != null && t.DefinitionName.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
                    (t.Description != null && t.Description.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
                    (t.AssignedTo != null && t.AssignedTo.Contains(query, StringComparison.OrdinalIgnoreCase))
                );
            }

            // Sorting comes last, so both views list the filtered tasks newest first. Tasks with
            // equal CreatedAt keep their list order because OrderByDescending is stable.
            return result.OrderByDescending(t => t.CreatedAt);
        }
    }

    /// <summary>
    /// A null event value becomes an empty query, which turns the search filter off.
    /// </summary>
    private void OnSearchChanged(ChangeEventArgs e)
    {
        _searchQuery = e.Value?.ToString() ?? "";
        // The EventCallback receiver also re-renders after this handler returns, so this call adds
        // one more render pass on each keystroke.
        StateHasChanged();
    }

    /// <summary>
    /// Turns a stored assignee into display text. The return is "-" for null or empty, a fixed
    /// prefix plus the role name for a "role:" value in any letter case, and the value unchanged
    /// otherwise.
    /// </summary>
    private string GetAssigneeText(string assignee)
    {
        if (string.IsNullOrEmpty(assignee)) return "-";
        if (assignee.StartsWith("role:", StringComparison.OrdinalIgnoreCase))
        {
            // Substring(5) removes exactly the five characters of "role:". For example,
            // "ROLE:Finance" gives the fixed prefix followed by "Finance".
            return "Rol: " + assignee.Substring(5);
        }
        return assignee;
    }

    /// <summary>
    /// Returns a short relative age for a creation time, with the unit chosen from the elapsed time
    /// and the count truncated to a whole number.
    /// </summary>
    private string GetTimeElapsedText(DateTime createdAt)
    {
        // SpecifyKind relabels the value as UTC without shifting it, so the stored clock value is
        // taken to be UTC whatever Kind the DTO carries.
        var utcCreated = DateTime.SpecifyKind(createdAt, DateTimeKind.Utc);
        var diff = DateTime.UtcNow - utcCreated;

        // A negative difference (a creation time in the future) and anything under one minute both
        // give the localized "just now" text. The LocalizedString converts implicitly to string
        // here.
        if (diff.TotalSeconds < 0 || diff.TotalMinutes < 1)
            return Loc["Tasks_JustNow"];
        // Under an hour, the minute count is truncated. For example, 59 minutes 50 seconds shows
        // as 59 followed by the fixed suffix text.
        if (diff.TotalHours < 1)
            return $"{(int)diff.TotalMinutes} dk önce";
        // Under a day, hours are truncated. For example, 5 hours 59 minutes shows as 5.
        if (diff.TotalDays < 1)
            return $"{(int)diff.TotalHours} saat önce";
        // From one day on, whole days are shown. For example, 49 hours shows as 2.
        return $"{(int)diff.TotalDays} gün önce";
    }

    /// <summary>
    /// Asks for confirmation, then posts the approve or reject decision for one task and reloads
    /// the list when it succeeds. It runs as an EventCallback, so the component re-renders when the
    /// returned task completes.
    /// </summary>
    private async Task CompleteTask(Guid taskId, bool approved)
    {
        // Escape closes the dialog, and that counts as cancelling, so no request is sent. The
        // dialog's width is capped at MudBlazor's small size.
        var options = new DialogOptions { CloseOnEscapeKey = true, MaxWidth = MaxWidth.Small };
        // MudBlazor assigns DialogParameters to the dialog component's parameters by name. These
        // keys must therefore match ConfirmationDialog's parameter names exactly, and Color is
        // passed as a plain string.
        var parameters = new DialogParameters
        {
            ["Title"] = (approved ? Loc["Tasks_ApproveTask"] : Loc["Tasks_RejectTask"]).Value,
            ["Content"] = (approved ? Loc["Tasks_ApproveConfirm"] : Loc["Tasks_RejectConfirm"]).Value,
            ["ConfirmText"] = (approved ? Loc["Tasks_Approve"] : Loc["Tasks_Reject"]).Value,
            ["CancelText"] = Loc["Tasks_Cancel"].Value,
            ["Color"] = approved ? "Success" : "Error"
        };

        // The title passed to ShowAsync is separate from the Title parameter above. Both change
        // with the approve or reject choice.
        var msg = approved ? Loc["Tasks_TaskApproval"] : Loc["Tasks_TaskRejection"];
        var dialog = await DialogService.ShowAsync<ConfirmationDialog>(msg, parameters, options);
        // Awaiting Result blocks this handler until the user confirms or cancels. A null result or
        // a cancelled one skips the request.
        var result = await dialog.Result;

        if (result != null && !result.Canceled)
        {
            try
            {
                var httpClient = ClientFactory.CreateClient("workflow");
                var doneText = approved ? Loc["Tasks_ApprovedText"] : Loc["Tasks_RejectedText"];
                // The anonymous object is serialized with System.Net.Http.Json's web defaults, so
                // the property names go out in camelCase. Outcome carries the localized approved
                // or rejected text, and the user's email and roles travel with it.
                var request = new { Approved = approved, Outcome = doneText.Value, UserEmail = CurrentUserEmail, UserRoles = UserRoles };

                // The task Guid is placed in the route, so no escaping is needed.
                var response = await httpClient.PostAsJsonAsync($"/api/user-tasks/{taskId}/complete", request);
                if (response.IsSuccessStatusCode)
                {
                    Snackbar.Add(approved ? Loc["Tasks_TaskApproved"] : Loc["Tasks_TaskRejected"], Severity.Success);
                    // Reloading after a successful post removes the completed task from the list,
                    // provided the server no longer returns it.
                    await LoadTasks(); 
                }
                else
                {
                    // On a non-success status, the raw response body is appended straight after
                    // the localized failure text in the snackbar.
                    var err = await response.Content.ReadAsStringAsync();
                    Snackbar.Add($"{Loc["Tasks_OpFailed"]}{err}", Severity.Error);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the post or the reload are logged to the console and shown with
                // their message. The list is left as it was.
                Console.WriteLine("Error completing task: " + ex.Message);
                Snackbar.Add($"{Loc["Tasks_ErrorOccurred"]}{ex.Message}", Severity.Error);
            }
        }
    }

    /// <summary>
    /// The service raises this event outside Blazor's event pipeline, so the handler is async void
    /// and has to move onto the renderer's context itself. The notification payload is not read.
    /// Only the target key decides whether to reload.
    /// </summary>
    private async void HandleRealTimeNotification(string targetKey, SystemNotificationDto notification)
    {
        // The key must equal the user's email exactly, or be "role:" followed by a role the user
        // holds. For example, "role:Finance" refreshes only when UserRoles contains "Finance". The
        // prefix test and the Contains lookup here are case-sensitive.
        bool shouldRefresh = targetKey == CurrentUserEmail ||
                             (targetKey.StartsWith("role:") && UserRoles.Contains(targetKey.Substring(5)));
        if (shouldRefresh)
        {
            // InvokeAsync runs the reload and StateHasChanged on the component's synchronization
            // context. The event may arrive on another thread, and rendering from there is not
            // allowed.
            await InvokeAsync(async () =>
            {
                await LoadTasks();
                StateHasChanged();
            });
        }
    }

    /// <summary>
    /// Removing the handler stops the service from calling a disposed component and from keeping it
    /// alive through the delegate.
    /// </summary>
    public void Dispose()
    {
        // This must use the same method group that was added in OnInitializedAsync, or the handler
        // stays attached.
        RealTimeNotificationService.OnNotificationReceived -= HandleRealTimeNotification;
    }
}
