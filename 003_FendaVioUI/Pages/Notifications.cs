/*
 * Renders an authorized page listing the signed-in user's system notifications, with buttons to
 * refresh or mark all as read, and marks one notification as read when its row is clicked. Loading
 * and marking all as read send the identity name from the authentication state as the userEmail
 * query value; a single read is posted by notification id. All calls go through the named
 * "workflow" HTTP client. LoadNotifications replaces NotificationList and toggles Loading, the
 * mark-read handlers flip IsRead on the held items, and BuildRenderTree draws from both. A
 * real-time event subscribed in OnInitializedAsync and removed in Dispose triggers a full reload
 * when a broadcast targets this user or one of their roles.
 */
using System.Net.Http.Json;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Resources;
using FendaVio.UI.Services;

namespace FendaVio.UI.Pages;

/// <summary>
/// Represents the Notifications page component.
/// </summary>
[Authorize]
[Route("/notifications")]
public class Notifications : ComponentBase, IDisposable
{
    [Inject] private RealTimeNotificationService RealTimeNotificationService { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IHttpClientFactory HttpClientFactory { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;

    /// <summary>
    /// Replaced as a whole by LoadNotifications, but MarkAllAsRead and HandleNotificationClick
    /// change IsRead on the items it already holds, so those changes last only until the next
    /// reload.
    /// </summary>
    private List<SystemNotificationDto> NotificationList = new();
    /// <summary>
    /// Starts true so the first render, which happens while OnInitializedAsync is still awaiting
    /// the fetch, shows the spinner instead of the empty-state message.
    /// </summary>
    private bool Loading = true;

    /// <summary>
    /// Builds the page layout: header with actions, loading indicator, empty state or the notification list.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
        {
            titleBuilder.AddContent(2, Loc["Page_Notifications_Title"]);
        }));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "space-y-8 pb-20");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "flex flex-col md:flex-row md:items-end justify-between gap-4");

        builder.OpenElement(7, "div");
        builder.OpenElement(8, "h1");
        builder.AddAttribute(9, "class", "font-headline text-3xl font-bold text-on-surface tracking-tight");
        builder.AddContent(10, Loc["Notifications_MyNotifications"]);
        builder.CloseElement();
        builder.OpenElement(11, "p");
        builder.AddAttribute(12, "class", "text-sm text-on-surface-variant mt-1 font-medium");
        builder.AddContent(13, Loc["Notifications_Description"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "flex items-center gap-3");

        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "px-4 py-2 bg-surface-container-lowest text-on-surface border border-outline-variant/10 hover:bg-surface-container-low rounded-lg text-sm font-semibold flex items-center transition-all shadow-sm");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MarkAllAsRead));
        // The button is disabled when no item is unread, which also covers an empty list.
        builder.AddAttribute(19, "disabled", !NotificationList.Any(n => !n.IsRead));
        builder.AddContent(20, Loc["Notifications_MarkAllAsRead"]);
        builder.CloseElement();

        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "class", "px-4 py-2 bg-gradient-to-br from-primary to-primary-container text-on-primary rounded-lg text-sm font-semibold flex items-center shadow-lg transition-all duration-300 scale-95 active:scale-90");
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadNotifications));
        builder.AddMarkupContent(24, "<span class=\"material-symbols-outlined mr-2\">refresh</span>\r\n                ");
        builder.AddContent(25, Loc["Btn_Refresh"]);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        if (Loading)
        {
            // While loading, only this spinner is drawn, so a refresh hides the current list until
            // the fetch ends.
            builder.AddMarkupContent(26, "<div class=\"flex justify-center py-20\"><div class=\"w-10 h-10 border-4 border-primary border-t-transparent rounded-full animate-spin\"></div></div>");
        }
        else if (!NotificationList.Any())
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "p-6 bg-surface-container-low rounded-xl border border-outline-variant/10 shadow-[0_8px_30px_rgb(0,0,0,0.04)] dark:shadow-[0_8px_30px_rgb(0,0,0,0.2)] flex flex-col items-center justify-center py-20 opacity-40");
            builder.AddMarkupContent(29, "<span class=\"material-symbols-outlined text-6xl mb-4\">notifications_off</span>");
            builder.OpenElement(30, "h4");
            builder.AddAttribute(31, "class", "text-lg font-bold");
            builder.AddContent(32, Loc["Notifications_Empty"]);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "bg-surface-container-low rounded-xl border border-outline-variant/10 shadow-[0_8px_30px_rgb(0,0,0,0.04)] dark:shadow-[0_8px_30px_rgb(0,0,0,0.2)] overflow-hidden p-6 space-y-4");
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "divide-y divide-outline-variant/5");

            foreach (var notification in NotificationList)
            {
                // Unread rows get a tinted background and a left border; read rows are dimmed
                // until hovered.
                var rowState = notification.IsRead
                    ? "bg-transparent opacity-70 hover:opacity-100"
                    : "bg-primary/5 border-l-4 border-primary font-bold shadow-sm";

                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "flex items-start justify-between p-4 rounded-lg transition-all duration-300 cursor-pointer " + rowState);
                // Each lambda captures its own loop item, so a click acts on the notification of
                // that row.
                builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleNotificationClick(notification)));

                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "flex items-start gap-4");

                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "w-10 h-10 rounded-full flex items-center justify-center shrink-0 " + GetIconBadgeClass(notification.Type));
                builder.OpenElement(44, "span");
                builder.AddAttribute(45, "class", "material-symbols-outlined text-[20px]");
                builder.AddContent(46, GetMaterialIcon(notification.Type));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "flex flex-col");
                builder.OpenElement(49, "span");
                builder.AddAttribute(50, "class", "text-sm text-on-surface");
                builder.AddContent(51, notification.Title);
                builder.CloseElement();
                builder.OpenElement(52, "span");
                builder.AddAttribute(53, "class", "text-xs text-on-surface-variant mt-1 font-medium");
                builder.AddContent(54, notification.Message);
                builder.CloseElement();
                builder.OpenElement(55, "span");
                builder.AddAttribute(56, "class", "text-[10px] text-on-surface-variant opacity-60 mt-2");
                // The "g" format gives the short date and short time in the current culture.
                builder.AddContent(57, notification.CreatedAt.ToLocalTime().ToString("g"));
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();

                if (!notification.IsRead)
                {
                    // Pulsing dot shown only on unread rows; it disappears on the next render
                    // after IsRead becomes true.
                    builder.AddMarkupContent(58, "<span class=\"w-2.5 h-2.5 rounded-full bg-primary animate-pulse shrink-0 ml-4 mt-2\"></span>");
                }

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Initializes resources upon component creation.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Subscribing before the first fetch means a broadcast that arrives during that fetch
        // still causes a reload.
        RealTimeNotificationService.OnNotificationReceived += HandleRealTimeNotification;
        await LoadNotifications();
    }

    /// <summary>
    /// Fetches notification history from the orchestrator backend.
    /// </summary>
    private async Task LoadNotifications()
    {
        // After a button click, the EventCallback re-renders once the task finishes, so the
        // spinner and the new list appear without an explicit StateHasChanged here.
        Loading = true;
        try
        {
            var authState = await AuthStateProvider.GetAuthenticationStateAsync();
            var user = authState.User;
            var userEmail = user.Identity?.Name;

            if (string.IsNullOrEmpty(userEmail))
            {
                // With no identity name nothing is requested and the list keeps its previous
                // contents; finally still clears Loading.
                return;
            }

            var client = HttpClientFactory.CreateClient("workflow");
            var items = await client.GetFromJsonAsync<List<SystemNotificationDto>>(
                $"api/notifications?userEmail={Uri.EscapeDataString(userEmail)}");

            // A JSON body of null gives an empty list rather than a null field, so the rendering
            // checks never meet null.
            NotificationList = items ?? new List<SystemNotificationDto>();
        }
        catch (Exception ex)
        {
            // Any failure, including a non-success status thrown by GetFromJsonAsync, shows the
            // localized prefix plus the exception message; the list is left unchanged.
            Snackbar.Add(Loc["Notifications_LoadError"].ToString() + ": " + ex.Message, Severity.Error);
        }
        finally
        {
            Loading = false;
        }
    }

    /// <summary>
    /// Marks all user notifications as read.
    /// </summary>
    private async Task MarkAllAsRead()
    {
        try
        {
            var authState = await AuthStateProvider.GetAuthenticationStateAsync();
            var user = authState.User;
            var userEmail = user.Identity?.Name;

            if (string.IsNullOrEmpty(userEmail))
            {
                return;
            }

            var client = HttpClientFactory.CreateClient("workflow");
            var response = await client.PostAsync($"api/notifications/read-all?userEmail={Uri.EscapeDataString(userEmail)}", null);

            // The local flags change only after the backend accepts the request; a failed status
            // leaves every item unread and shows nothing.
            if (response.IsSuccessStatusCode)
            {
                foreach (var notification in NotificationList)
                {
                    notification.IsRead = true;
                }
                // Forces a render right away so the rows and the disabled state of the button
                // update.
                StateHasChanged();
            }
        }
        catch (Exception ex)
        {
            // Only exceptions reach this message; non-success statuses are handled above without
            // one.
            Snackbar.Add("Hata oluştu: " + ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Marks a single unread notification as read when clicked.
    /// </summary>
    private async Task HandleNotificationClick(SystemNotificationDto notification)
    {
        // Already read items are skipped, so clicking them sends no request.
        if (!notification.IsRead)
        {
            try
            {
                var client = HttpClientFactory.CreateClient("workflow");
                using var response = await client.PostAsync($"api/notifications/{notification.Id}/read", null);
                // The item stays unread on a failed status, and on an exception the empty catch
                // leaves it unchanged; the EventCallback re-renders the row after either outcome.
                notification.IsRead = response.IsSuccessStatusCode;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Maps notification types to corresponding SVG icon paths.
    /// </summary>
    private string GetIcon(string type)
    {
        // Matches the type string exactly and case-sensitively; any other value, null included,
        // falls to Info.
        return type switch
        {
            "Success" => Icons.Material.Filled.CheckCircle,
            "Warning" => Icons.Material.Filled.Warning,
            "Error" => Icons.Material.Filled.Error,
            _ => Icons.Material.Filled.Info
        };
    }

    /// <summary>
    /// Same mapping as GetIcon, but to MudBlazor colors, with Info as the fallback.
    /// </summary>
    private Color GetColor(string type)
    {
        return type switch
        {
            "Success" => Color.Success,
            "Warning" => Color.Warning,
            "Error" => Color.Error,
            _ => Color.Info
        };
    }

    /// <summary>
    /// Returns a Material Symbols ligature name that the span on the row shows as an icon; unknown
    /// types show "info".
    /// </summary>
    private string GetMaterialIcon(string type)
    {
        return type switch
        {
            "Success" => "check_circle",
            "Warning" => "warning",
            "Error" => "error",
            _ => "info"
        };
    }

    /// <summary>
    /// Gives the icon circle a light tint, text color and border for each type; it uses the same
    /// fallback as the other mappers.
    /// </summary>
    private string GetIconBadgeClass(string type)
    {
        return type switch
        {
            "Success" => "bg-success/10 text-success border border-success/20",
            "Warning" => "bg-warning/10 text-warning border border-warning/20",
            "Error" => "bg-error/10 text-error border border-error/20",
            _ => "bg-info/10 text-info border border-info/20"
        };
    }

    /// <summary>
    /// Listens to real-time notification broadcasts and determines if this user should refresh.
    /// </summary>
    private async void HandleRealTimeNotification(string targetKey, SystemNotificationDto notification)
    {
        // The handler is async void, so this catch keeps any exception from escaping into the
        // caller of the event.
        try
        {
            var authState = await AuthStateProvider.GetAuthenticationStateAsync();
            var user = authState.User;
            var userEmail = user.Identity?.Name;

            if (string.IsNullOrEmpty(userEmail))
            {
                return;
            }

            // Collects the values of all role claims so that role-targeted broadcasts can be
            // matched.
            var userRoles = user.FindAll(c => c.Type == ClaimTypes.Role).Select(c => c.Value).ToArray();

            // A direct target must equal the identity name exactly, with an ordinal and
            // case-sensitive comparison.
            bool isForMe = targetKey == userEmail;
            // Role targets carry a "role:" prefix that Substring(5) removes, for example
            // "role:Admin" matches a user who has an "Admin" role claim.
            bool isForMyRole = targetKey.StartsWith("role:") && userRoles.Contains(targetKey.Substring(5));

            if (isForMe || isForMyRole)
            {
                // The event may fire outside the renderer's context, so the reload runs through
                // InvokeAsync; StateHasChanged is needed because no EventCallback triggers a
                // render here.
                await InvokeAsync(async () =>
                {
                    // The whole list is fetched again instead of inserting the broadcast item, so
                    // what is shown always matches the backend.
                    await LoadNotifications();
                    StateHasChanged();
                });
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Unsubscribes from real-time events when disposed.
    /// </summary>
    public void Dispose()
    {
        // Removing the handler drops the service's reference to this component, so later
        // broadcasts no longer reach a disposed page.
        RealTimeNotificationService.OnNotificationReceived -= HandleRealTimeNotification;
    }
}
