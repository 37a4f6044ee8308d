/*
 * Renders the signed-in user's workflow dashboard as code-built markup: three clickable summary
 * cards and a list of up to five pending tasks. On initialization it reads the user's email and
 * roles from the authentication state, then uses both to fetch pending tasks and workflow
 * instances over HTTP, filling the count fields and task list that BuildRenderTree reads. After
 * the first render it subscribes to a real-time notification event, and notifications addressed to
 * the user's email or to one of the user's roles rerun the same load and re-render. Dispose
 * removes that subscription, and load failures are logged, shown in a snackbar and end the loading
 * state.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Resources;
using FendaVio.UI.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Net.Http.Json;
using System.Net.Http;

namespace FendaVio.UI.Pages;

/// <summary>
/// The page is reachable at both the site root and /dashboard, and the Authorize attribute makes
/// the router demand an authenticated user before rendering it.
/// </summary>
[Authorize]
[Microsoft.AspNetCore.Components.Route("/")]
[Microsoft.AspNetCore.Components.Route("/dashboard")]
public class Dashboard : ComponentBase, IDisposable
{
    [Inject]
    private RealTimeNotificationService RealTimeNotificationService { get; set; } = default!;

    [Inject] NavigationManager Navigation { get; set; } = default!;
    [Inject] AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] IHttpClientFactory ClientFactory { get; set; } = default!;
    [Inject] IStringLocalizer<SharedResource> Loc { get; set; } = default!;
    [Inject] MudBlazor.ISnackbar Snackbar { get; set; } = default!;

    /// <summary>
    /// Filled by GetCurrentUser before any load; it is both the userEmail query value and the key
    /// that direct notifications are matched against.
    /// </summary>
    private string CurrentUserEmail = "";
    /// <summary>
    /// Starts as an empty array, so the role loop in LoadDashboardData and the role check in
    /// HandleRealTimeNotification work even when no role claims are found.
    /// </summary>
    private string[] UserRoles = [];

    /// <summary>
    /// Counts every pending task returned, not only the five rows listed; with 8 tasks the card
    /// shows 8 and the list shows 5.
    /// </summary>
    private int PendingTaskCount = 0;
    private int CompletedCount = 0;
    private int ActiveWorkflowCount = 0;
    /// <summary>
    /// Null means "not loaded yet" and drives the loading placeholder; an empty list means loaded
    /// with nothing to show.
    /// </summary>
    private List<UserTaskDto>? PendingTasks;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so the renderer can diff successive trees by
        // position; they must stay constant per call site rather than being computed.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, Loc["Page_Dashboard_Title"].Value)));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "space-y-8 pb-20");

        // Page header
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "flex flex-col md:flex-row md:items-end justify-between gap-4");
        builder.OpenElement(7, "div");
        builder.OpenElement(8, "h1");
        builder.AddAttribute(9, "class", "font-headline text-3xl font-bold text-on-surface tracking-tight");
        builder.AddContent(10, Loc["Dashboard_Overview"].Value);
        builder.CloseElement();
        builder.OpenElement(11, "p");
        builder.AddAttribute(12, "class", "text-sm text-on-surface-variant mt-1 font-medium");
        builder.AddContent(13, Loc["Dashboard_Desc"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "grid grid-cols-1 lg:grid-cols-3 gap-6");

        // Summary cards
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "lg:col-span-3 grid grid-cols-1 md:grid-cols-3 gap-6");

        // Each card gets its own region sequence (18, 19, 20), so the numbering inside
        // RenderStatCard can restart at 0 without clashing between cards.
        RenderStatCard(builder, 18, "border-white/5", "opacity-20", "/tasks",
            "Dashboard_PendingTasksTitle", PendingTaskCount, "",
            "<div class=\"w-12 h-12 rounded-full bg-error-container/20 flex items-center justify-center text-error border border-error/10\"><span class=\"material-symbols-outlined\" style=\"font-variation-settings: 'FILL' 1;\">pending_actions</span></div>",
            TrendFooter("error", "+12%"));

        RenderStatCard(builder, 19, "border-slate-200/5 dark:border-slate-800/50", "opacity-20", "/workflows",
            "Dashboard_CompletedFlows", CompletedCount, "",
            "<div class=\"w-12 h-12 rounded-full bg-primary-container/20 flex items-center justify-center text-primary border border-primary/10\"><span class=\"material-symbols-outlined\" style=\"font-variation-settings: 'FILL' 1;\">task_alt</span></div>",
            TrendFooter("primary", "+5.2%"));

        RenderStatCard(builder, 20, "border-slate-200/5 dark:border-slate-800/50", "opacity-30", "/workflows",
            "Dashboard_ActiveProcesses", ActiveWorkflowCount, " text-primary",
            "<div class=\"w-12 h-12 rounded-full bg-tertiary-container/20 flex items-center justify-center text-tertiary border border-tertiary/10\"><span class=\"material-symbols-outlined\" style=\"font-variation-settings: 'FILL' 1;\">autorenew</span></div>",
            progress => progress.AddMarkupContent(0, "<div class=\"mt-4 flex items-center text-sm relative z-10\"><div class=\"w-full bg-surface-container-high rounded-full h-1.5 mt-2 overflow-hidden\"><div class=\"bg-primary h-1.5 rounded-full shadow-[0_0_8px_rgba(83,102,0,0.5)]\" style=\"width: 70%\"></div></div></div>"));

        builder.CloseElement();

        // Pending tasks panel
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "lg:col-span-3 space-y-6");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "bg-surface-container-lowest rounded-xl p-1 relative overflow-hidden shadow-[inset_0_2px_10px_rgba(0,0,0,0.02)] border border-slate-200/5 dark:border-slate-800/50 h-full");
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "bg-surface-container-low rounded-lg p-6 relative z-10 h-full");

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "flex justify-between items-center mb-6");
        builder.OpenElement(29, "h2");
        builder.AddAttribute(30, "class", "text-xl font-bold text-on-surface tracking-tight");
        builder.AddContent(31, Loc["Dashboard_MyPendingTasks"].Value);
        builder.CloseElement();
        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "class", "text-sm font-semibold text-primary hover:opacity-80 transition-colors");
        // EventCallback.Factory.Create with this as receiver makes the component re-render after
        // the handler runs, as Blazor does for its own event handlers.
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/tasks")));
        builder.AddContent(35, Loc["Dashboard_ViewAll"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "space-y-4");
        // Three states are chosen by the list: null shows loading text, empty shows the
        // empty-state icon and message, and otherwise at most the first five tasks are rendered.
        if (PendingTasks == null)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "flex justify-center p-8 animate-pulse text-on-surface-variant");
            builder.AddContent(40, Loc["Dashboard_Loading"].Value);
            builder.CloseElement();
        }
        else if (!PendingTasks.Any())
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "flex flex-col items-center justify-center p-12 opacity-40");
            builder.AddMarkupContent(43, "<span class=\"material-symbols-outlined text-4xl mb-2\">task_alt</span>\n");
            builder.OpenElement(44, "span");
            builder.AddAttribute(45, "class", "text-sm");
            builder.AddContent(46, Loc["Dashboard_NoPendingTasks"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            foreach (var task in PendingTasks.Take(5))
            {
                // Every row uses the same sequence 47; that is allowed because RenderTaskRow wraps
                // its content in a region, and rows are matched by their order in the list since
                // no keys are set.
                RenderTaskRow(builder, 47, task);
            }
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds one summary card inside a region opened at the caller's sequence. The whole card is
    /// clickable and navigates to targetUrl, the title comes from the localizer by key, valueClass
    /// is appended directly after the heading's classes (so it needs a leading space), and the
    /// supplied footer fragment is rendered last inside the card.
    /// </summary>
    private void RenderStatCard(RenderTreeBuilder builder, int sequence, string borderClass, string glowOpacity, string targetUrl,
        string titleKey, int value, string valueClass, string iconMarkup, RenderFragment footer)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", $"bg-surface-container-low p-6 rounded-xl border {borderClass} shadow-[0_8px_30px_rgb(0,0,0,0.12)] dark:shadow-[0_8px_30px_rgb(0,0,0,0.4)] relative overflow-hidden group cursor-pointer hover:-translate-y-1 hover:shadow-primary/10 transition-all duration-300");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo(targetUrl)));
        builder.AddMarkupContent(3, "<div class=\"absolute inset-0 bg-gradient-to-br from-primary-container/10 to-transparent opacity-0 group-hover:opacity-100 transition-opacity duration-500\"></div>\n" +
            $"<div class=\"absolute -right-6 -top-6 w-24 h-24 bg-primary-container rounded-full blur-3xl {glowOpacity} transition-all duration-700 group-hover:scale-150\"></div>\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "flex justify-between items-start relative z-10");
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "class", "text-xs font-bold text-on-surface-variant uppercase tracking-widest mb-1");
        builder.AddContent(9, Loc[titleKey].Value);
        builder.CloseElement();
        builder.OpenElement(10, "h3");
        builder.AddAttribute(11, "class", "text-4xl font-extrabold text-on-surface tracking-tighter" + valueClass);
        builder.AddContent(12, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(13, iconMarkup);
        builder.CloseElement();

        builder.AddContent(14, footer);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns a fragment rather than rendering immediately; color and change are captured and only
    /// written when RenderStatCard adds the fragment. color is spliced into text-{color} class
    /// names, so "error" yields text-error.
    /// </summary>
    private RenderFragment TrendFooter(string color, string change) => footer =>
    {
        footer.OpenElement(0, "div");
        footer.AddAttribute(1, "class", "mt-4 flex items-center text-sm relative z-10");
        footer.AddMarkupContent(2, $"<span class=\"material-symbols-outlined text-{color} text-[16px] mr-1\">trending_up</span>\n" +
            $"<span class=\"font-bold text-{color} mr-2\">{change}</span>\n");
        footer.OpenElement(3, "span");
        footer.AddAttribute(4, "class", "text-on-surface-variant");
        footer.AddContent(5, Loc["Dashboard_VsLastWeek"].Value);
        footer.CloseElement();
        footer.CloseElement();
    };

    /// <summary>
    /// Renders one clickable task row; a click anywhere in it, including on the inspect button,
    /// which has no handler of its own and lets the click bubble up, navigates to /tasks/view/{Id}.
    /// The description, option text and age are formatted by CleanTaskDescription,
    /// GetAvailableOptionsText and GetTaskAge.
    /// </summary>
    private void RenderTaskRow(RenderTreeBuilder builder, int sequence, UserTaskDto task)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "group flex flex-col sm:flex-row sm:items-center justify-between p-4 gap-4 rounded-lg bg-surface-container-highest/30 hover:bg-surface-container-highest transition-all duration-300 border border-slate-200/5 dark:border-slate-800/50 cursor-pointer shadow-sm hover:shadow-md");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo($"/tasks/view/{task.Id}")));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "flex items-start flex-1 min-w-0");
        builder.AddMarkupContent(5, "<div class=\"mt-1 w-8 h-8 rounded-full bg-primary-container/20 flex items-center justify-center text-primary shrink-0\"><span class=\"material-symbols-outlined text-[16px]\">priority_high</span></div>\n");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "ml-4 flex-1 min-w-0");
        builder.OpenElement(8, "h4");
        builder.AddAttribute(9, "class", "text-sm font-bold text-on-surface group-hover:text-primary transition-colors break-words");
        builder.AddContent(10, CleanTaskDescription(task.Description));
        builder.CloseElement();
        builder.OpenElement(11, "p");
        builder.AddAttribute(12, "class", "text-xs text-on-surface-variant mt-1 mb-2 font-medium");
        builder.AddContent(13, GetAvailableOptionsText(task.AvailableOptions));
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "flex flex-wrap gap-2 items-center");
        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "inline-flex items-center px-2 py-0.5 rounded-full text-[10px] font-bold uppercase tracking-wider bg-primary-container/10 text-primary");
        builder.AddContent(18, task.DefinitionName);
        builder.CloseElement();
        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "text-[10px] text-on-surface-variant font-medium");
        builder.AddContent(21, GetTaskAge(task.CreatedAt));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "class", "w-full sm:w-auto px-4 py-2 bg-surface-container-lowest border border-slate-200/5 dark:border-slate-800/55 rounded-lg text-xs font-bold text-on-surface hover:bg-primary hover:text-on-primary hover:border-primary transition-all shadow-sm shrink-0 text-center");
        builder.AddContent(24, Loc["Btn_Inspect"].Value);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The user must be resolved first, because LoadDashboardData builds its query from
    /// CurrentUserEmail and UserRoles.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await GetCurrentUser();
        await LoadDashboardData();
    }

    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        // Subscribing only on the first render keeps repeated renders from attaching the handler
        // more than once.
        if (firstRender)
        {
            RealTimeNotificationService.OnNotificationReceived += HandleRealTimeNotification;
        }
        return Task.CompletedTask;
    }

    private async Task GetCurrentUser()
    {
        // The identity name is taken first as a fallback, and an email claim, when present,
        // replaces it; with neither, the value stays the empty string.
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        CurrentUserEmail = authState.User?.Identity?.Name ?? "";
        
        if (authState.User != null)
        {
            var emailClaim = authState.User.FindFirst(ClaimTypes.Email);
            if (emailClaim != null)
            {
                CurrentUserEmail = emailClaim.Value;
            }

            // All role claims are collected, so a user with roles "Admin" and "HR Team" gets both
            // values.
            UserRoles = authState.User.FindAll(ClaimTypes.Role).Select(c => c.Value).ToArray();
        }
    }

    private async Task LoadDashboardData()
    {
        try
        {
            var workflowClient = ClientFactory.CreateClient("workflow");
            
            // Load active tasks
            var taskUrl = $"/api/user-tasks?userEmail={Uri.EscapeDataString(CurrentUserEmail)}";
            if (UserRoles != null)
            {
                foreach(var role in UserRoles)
                {
                    taskUrl += $"&roles={Uri.EscapeDataString(role)}";
                }
            }
            
            PendingTasks = await workflowClient.GetFromJsonAsync<List<UserTaskDto>>(taskUrl);
            // A null body from the task call counts as zero tasks.
            PendingTaskCount = PendingTasks?.Count ?? 0;

            // Load instance stats
            var instances = await workflowClient.GetFromJsonAsync<List<WorkflowInstanceDto>>("/api/workflow-instances");
            // If the instance call returns null, both instance counters keep their earlier values
            // instead of being reset.
            if (instances is not null)
            {
                // Running and Suspended instances both count as active; Completed is counted
                // separately, and any other status counts toward neither card.
                ActiveWorkflowCount = instances.Count(i => i.Status == "Running" || i.Status == "Suspended");
                CompletedCount = instances.Count(i => i.Status == "Completed");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Dashboard load error: {ex.Message}");
            // Only replaces a null list, so the loading placeholder ends after a failed first
            // load, while a list loaded earlier stays on screen.
            PendingTasks ??= [];
            // The exception message is inserted into the localized format text and shown as an
            // error snackbar.
            Snackbar.Add(string.Format(Loc["Common_DataLoadError"].Value, ex.Message), MudBlazor.Severity.Error);
        }
    }

    /// <summary>
    /// Maps known event type names to fixed display labels; any other type is returned unchanged.
    /// </summary>
    private string GetEventLabel(string type) => type switch
    {
        "Started" => "Başlatıldı",
        "StepExecuted" => "Adım",
        "TaskCreated" => "Görev",
        "TaskCompleted" => "Tamamlandı",
        "Resumed" => "Devam",
        "Completed" => "Bitti",
        _ => type
    };

    /// <summary>
    /// Message prefixes are checked first, case-insensitively, and win over the event type; only
    /// when no prefix matches does the event type pick the text, and an unknown type falls back to
    /// the raw message, or to the empty string when the message is null.
    /// </summary>
    private string GetDynamicEventDescription(WorkflowAuditLogDto log)
    {
        var m = log.Message ?? "";
        
        // Eğer mesaj BPMN düğüm kimlikleri (ör: SequenceFlow_1..., StartEvent_1..., Task_Role_...) içeriyorsa sadece ilgili eylemi göster
        if (m.StartsWith("Executing node:", StringComparison.OrdinalIgnoreCase))
            return "İş akışı adımı yürütülüyor";
        if (m.StartsWith("Executed node:", StringComparison.OrdinalIgnoreCase) || m.StartsWith("Step executed:", StringComparison.OrdinalIgnoreCase))
            return "İş akışı adımı başarıyla tamamlandı";
        if (m.StartsWith("Workflow started", StringComparison.OrdinalIgnoreCase))
            return "İş akışı başlatıldı";
        if (m.StartsWith("Workflow completed", StringComparison.OrdinalIgnoreCase))
            return "İş akışı başarıyla sonlandırıldı";
            
        return log.EventType switch
        {
            "Started" => "İş akışı başlatıldı",
            "StepExecuted" => "Süreç adımı başarıyla yürütüldü",
            "TaskCreated" => "Yeni bir onay görevi oluşturuldu",
            "TaskCompleted" => "Onay görevi başarıyla tamamlandı",
            "Resumed" => "İş akışı kaldığı yerden devam ediyor",
            "Completed" => "İş akışı başarıyla tamamlandı",
            _ => m
        };
    }

    private string GetActorName(WorkflowAuditLogDto log)
    {
        if (!string.IsNullOrEmpty(log.UserId))
        {
            return log.UserId.Split('@')[0];
        }
        
        return log.EventType switch
        {
            "StepExecuted" => "Süreç Motoru",
            "Started" => "Süreç Başlatıcı",
            "Completed" => "Süreç Motoru",
            _ => "Sistem"
        };
    }

    /// <summary>
    /// Unknown event types get a generic icon name so the lookup always yields a value.
    /// </summary>
    private string GetEventIcon(string eventType) => eventType switch
    {
        "Started" => "play_circle",
        "StepExecuted" => "smart_button",
        "TaskCreated" => "add_task",
        "TaskCompleted" => "assignment_turned_in",
        "Resumed" => "forward_to_inbox",
        "Completed" => "verified",
        _ => "radio_button_checked"
    };

    /// <summary>
    /// Each known event type gets a color class set, and unknown types fall back to the slate set.
    /// </summary>
    private string GetEventColorClass(string eventType) => eventType switch
    {
        "Started" => "bg-emerald-500/15 text-emerald-600 dark:text-emerald-400 border border-emerald-500/20",
        "StepExecuted" => "bg-blue-500/15 text-blue-600 dark:text-blue-400 border border-blue-500/20",
        "TaskCreated" => "bg-amber-500/15 text-amber-600 dark:text-amber-400 border border-amber-500/20",
        "TaskCompleted" => "bg-purple-500/15 text-purple-600 dark:text-purple-400 border border-purple-500/20",
        "Resumed" => "bg-cyan-500/15 text-cyan-600 dark:text-cyan-400 border border-cyan-500/20",
        "Completed" => "bg-rose-500/15 text-rose-600 dark:text-rose-400 border border-rose-500/20",
        _ => "bg-slate-500/15 text-slate-600 dark:text-slate-400 border border-slate-500/20"
    };

    /// <summary>
    /// Both sides are compared in UTC, so a createdAt whose Kind is Unspecified is treated as local
    /// time and converted. The largest whole unit wins and is truncated: 26 hours gives 1 day, 90
    /// minutes gives 1 hour, and under a minute, or a time in the future, gives the fallback text.
    /// </summary>
    private string GetTaskAge(DateTime createdAt)
    {
        var diff = DateTime.UtcNow - createdAt.ToUniversalTime();
        if (diff.TotalDays >= 1) return $"{(int)diff.TotalDays} gün önce";
        if (diff.TotalHours >= 1) return $"{(int)diff.TotalHours} saat önce";
        if (diff.TotalMinutes >= 1) return $"{(int)diff.TotalMinutes} dakika önce";
        return "Az önce";
    }

    /// <summary>
    /// Null or empty options give a fixed fallback text. Otherwise each option is matched
    /// case-insensitively against four known words and replaced; unknown options pass through
    /// unchanged, so ["Approve","Escalate"] yields the replacement for approve joined with
    /// "Escalate".
    /// </summary>
    private string GetAvailableOptionsText(List<string> options)
    {
        if (options == null || !options.Any())
        {
            return "Detaylı onay incelemesi bekleniyor";
        }

        var translated = options.Select(o => o.ToLowerInvariant() switch
        {
            "approve" => "Onayla",
            "reject" => "Reddet",
            "submit" => "Gönder",
            "cancel" => "İptal",
            _ => o
        });

        return $"Karar: {string.Join(" veya ", translated)}";
    }

    /// <summary>
    /// Null or empty input becomes "". The two English prefixes are matched case-insensitively and
    /// replaced with translated ones, and only the remainder after the prefix is trimmed, so
    /// "Action required:  Review invoice" keeps "Review invoice". Any other text is returned
    /// unchanged.
    /// </summary>
    private string CleanTaskDescription(string desc)
    {
        if (string.IsNullOrEmpty(desc))
            return "";
        
        var cleaned = desc;
        if (cleaned.StartsWith("Action required:", StringComparison.OrdinalIgnoreCase))
        {
            cleaned = "İşlem Gerekiyor: " + cleaned.Substring("Action required:".Length).Trim();
        }
        else if (cleaned.StartsWith("[Parallel] Action required:", StringComparison.OrdinalIgnoreCase))
        {
            cleaned = "[Paralel] İşlem Gerekiyor: " + cleaned.Substring("[Parallel] Action required:".Length).Trim();
        }
        
        return cleaned;
    }

    /// <summary>
    /// Runs from the notification service's event, possibly off the render thread, and as an async
    /// void handler it must catch everything itself, because an escaping exception could not be
    /// observed by any caller.
    /// </summary>
    private async void HandleRealTimeNotification(string targetKey, SystemNotificationDto notification)
    {
        try
        {
            // Direct notifications must equal the current email exactly; role notifications look
            // like "role:Manager", where Substring(5) strips the five-character prefix and leaves
            // "Manager" to look up in UserRoles with a case-sensitive comparison. A null targetKey
            // throws in StartsWith and ends up in the catch below.
            var isForMe = targetKey == CurrentUserEmail || 
                          (targetKey.StartsWith("role:") && UserRoles.Contains(targetKey.Substring(5)));

            if (isForMe)
            {
                // InvokeAsync runs the reload and StateHasChanged on the component's renderer
                // context, which Blazor requires for state changes and rendering.
                await InvokeAsync(async () =>
                {
                    await LoadDashboardData();
                    StateHasChanged();
                });
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error handling real-time notification on Dashboard: {ex.Message}");
        }
    }

    /// <summary>
    /// Removing the handler keeps the notification service from calling into this component after
    /// it leaves the page.
    /// </summary>
    public void Dispose()
    {
        RealTimeNotificationService.OnNotificationReceived -= HandleRealTimeNotification;
    }
}
