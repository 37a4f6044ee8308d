/*
 * Builds the sidebar menu by hand with RenderTreeBuilder rather than markup: a fixed list of
 * links, then the user's applications fetched over HTTP, then management and platform sections
 * that are gated by role through nested AuthorizeView components. Each link's highlight comes from
 * IsActive, which compares the link with the current URL. The component re-renders when the
 * location changes and when LayoutService raises its events. The three subscriptions made in
 * OnInitializedAsync are removed again in Dispose.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using MudBlazor;
using FendaVio.Shared.Models;
using System.Linq;
using System.Net.Http.Json;
using FendaVio.UI.Services;
using Microsoft.Extensions.Localization;
using FendaVio.Shared.Resources;

namespace FendaVio.UI.Layouts;

[Authorize]
public class NavMenu : ComponentBase, IDisposable
{
    /// <summary>
    /// Ends with a space so that appending the active or inactive class keeps the class names
    /// separate.
    /// </summary>
    private const string LinkBaseClass = "flex items-center gap-4 px-3 py-3 rounded-lg transition-all duration-300 mx-2 mb-1 group/item relative overflow-hidden scale-95 active:scale-90 ";
    private const string LinkActiveClass = "bg-gradient-to-br from-primary to-primary-container text-on-primary shadow-[0_4px_14px_0_rgba(83,102,0,0.2)]";
    private const string LinkInactiveClass = "text-on-surface-variant";

    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IDeviceService DeviceService { get; set; } = default!;
    [Inject] private LayoutService LayoutService { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private IHttpClientFactory ClientFactory { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;

    [Parameter]
    public string Orientation { get; set; } = "Vertical";

    /// <summary>
    /// Null until LoadUserMenu assigns it; a failed load leaves the previous value in place.
    /// </summary>
    private List<ApplicationDefinition>? UserApplications;

    /// <summary>
    /// Sequence numbers here are fixed literals. Each helper wraps its output in its own region, so
    /// its inner numbering can restart at 0 without clashing with other calls.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col gap-1");

        RenderLink(builder, 2, "", "dashboard", "Menu_Dashboard");
        RenderLink(builder, 3, "workflows", "account_tree", "Menu_Workflows");
        RenderLink(builder, 4, "workflows/definitions", "schema", "Menu_WorkflowDefinitions");
        RenderLink(builder, 5, "tasks", "assignment", "Menu_Tasks");
        RenderLink(builder, 6, "workflows/design", "design_services", "Menu_WorkflowDesigner");
        RenderLink(builder, 7, "admin/theme", "palette", "Menu_ThemeSettings");

        // The Applications header appears only when at least one application was returned.
        if (UserApplications != null && UserApplications.Any())
        {
            RenderSectionHeader(builder, 8, "Menu_Applications");
            // Only top-level entries (no ParentId) are rendered, sorted by OrderIndex; entries
            // with a parent do not appear in this menu.
            foreach (var app in UserApplications.Where(a => !a.ParentId.HasValue).OrderBy(a => a.OrderIndex))
            {
                // Every application reuses region 9 inside the loop; the region scopes each link's
                // inner sequence numbers.
                RenderApplicationLink(builder, 9, app);
            }
        }

        // The lambda ignores the authentication state and returns the RenderManagementSection
        // method group as the fragment.
        RenderFragment<AuthenticationState> managementSection = context => RenderManagementSection;
        builder.OpenComponent<AuthorizeView>(10);
        // A comma-separated role list, so a user in either role sees the management section.
        builder.AddComponentParameter(11, "Roles", "Admin,SuperAdmin");
        builder.AddComponentParameter(12, "Authorized", managementSection);
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs only inside the Admin/SuperAdmin AuthorizeView. The nested view at sequence 16 narrows
    /// the platform links further to SuperAdmin.
    /// </summary>
    private void RenderManagementSection(RenderTreeBuilder builder)
    {
        RenderSectionHeader(builder, 0, "Menu_Management");
        RenderLink(builder, 1, "users", "people", "Menu_Users");
        RenderLink(builder, 2, "roles", "key", "Menu_RolesAndPermissions");
        RenderLink(builder, 3, "definitions", "settings", "Menu_GeneralSettings");
        RenderLink(builder, 4, "management/applications", "apps", "Menu_AppManagement");
        RenderLink(builder, 5, "templates", "auto_awesome_mosaic", "Menu_WorkflowTemplates");
        RenderLink(builder, 6, "admin/datasources", "database", "Menu_DataSources");
        RenderLink(builder, 7, "api-tokens", "vpn_key", "Menu_ApiTokens");
        RenderLink(builder, 8, "webhooks", "webhook", "Menu_Webhooks");
        RenderLink(builder, 9, "audit-logs", "receipt_long", "Menu_AuditLogs");

        RenderSectionHeader(builder, 10, "Menu_SystemSettings");
        RenderLink(builder, 11, "admin/audit-settings", "settings_accessibility", "Menu_AuditSettings");
        RenderLink(builder, 12, "admin/settings/ai", "smart_toy", "Menu_AISettings");
        RenderLink(builder, 13, "admin/settings/email", "mail", "Menu_EmailSettings");
        RenderLink(builder, 14, "admin/settings/ldap", "dns", "Menu_LDAPSettings");
        RenderLink(builder, 15, "admin/settings/email-logs", "history", "Menu_EmailLog");

        RenderFragment<AuthenticationState> platformSection = superAdminCtx => RenderPlatformSection;
        builder.OpenComponent<AuthorizeView>(16);
        builder.AddComponentParameter(17, "Roles", "SuperAdmin");
        builder.AddComponentParameter(18, "Authorized", platformSection);
        builder.CloseComponent();

        RenderSectionHeader(builder, 19, "Menu_Reports");
        RenderLink(builder, 20, "reports/custom", "design_services", "Menu_CustomReports");
        RenderLink(builder, 21, "reports/dashboard", "bar_chart", "Menu_Statistics");
        RenderLink(builder, 22, "reports/users", "people_alt", "Menu_UserPerformance");
        RenderLink(builder, 23, "reports/sla", "timelapse", "Menu_SLAAnalysis");
        RenderLink(builder, 24, "reports/details", "manage_search", "Menu_WorkflowDetailReport");
    }

    private void RenderPlatformSection(RenderTreeBuilder builder)
    {
        RenderSectionHeader(builder, 0, "Menu_Platform");
        RenderLink(builder, 1, "saas-dashboard", "monitoring", "Menu_SaaSDashboard");
        RenderLink(builder, 2, "admin/tenants", "corporate_fare", "Menu_TenantManagement");
    }

    /// <summary>
    /// Renders a small uppercase label whose text is looked up in the localizer by key.
    /// </summary>
    private void RenderSectionHeader(RenderTreeBuilder builder, int region, string labelKey)
    {
        builder.OpenRegion(region);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pt-4 pb-2 px-5 sidebar-link-text");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "text-[10px] font-bold text-on-surface-variant uppercase tracking-widest opacity-50");
        builder.AddContent(4, Loc[labelKey].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders one anchor with a Material Symbols icon and a localized label, styled by whether
    /// href matches the current page.
    /// </summary>
    private void RenderLink(RenderTreeBuilder builder, int region, string href, string icon, string labelKey)
    {
        var active = IsActive(href);

        builder.OpenRegion(region);
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "class", LinkBaseClass + (active ? LinkActiveClass : LinkInactiveClass));
        // An empty href is added as a bare attribute, not as href="". The two branches use
        // different sequence numbers (2 and 3) so the diff sees them as distinct frames.
        if (string.IsNullOrEmpty(href))
        {
            builder.AddAttribute(2, "href");
        }
        else
        {
            builder.AddAttribute(3, "href", href);
        }
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "material-symbols-outlined shrink-0");
        // Active links switch the icon font's FILL axis to 1 (filled); inactive links stay at 0
        // (outlined).
        builder.AddAttribute(6, "style", "font-variation-settings: 'FILL' " + (active ? "1" : "0") + ";");
        builder.AddContent(7, icon);
        builder.CloseElement();
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "font-medium text-sm sidebar-link-text whitespace-nowrap");
        builder.AddContent(10, Loc[labelKey].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Unlike RenderLink, this uses the server-supplied Url, Icon and Name directly, with no
    /// localization.
    /// </summary>
    private void RenderApplicationLink(RenderTreeBuilder builder, int region, ApplicationDefinition app)
    {
        builder.OpenRegion(region);
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "class", LinkBaseClass + (IsActive(app.Url) ? LinkActiveClass : LinkInactiveClass));
        builder.AddAttribute(2, "href", app.Url);
        // Applications not flagged for a new window get an empty target.
        builder.AddAttribute(3, "target", app.OpenInNewWindow ? "_blank" : "");
        builder.OpenComponent<MudIcon>(4);
        builder.AddComponentParameter(5, "Icon", app.Icon);
        builder.AddComponentParameter(6, "Class", "shrink-0");
        builder.AddComponentParameter(7, "Style", "font-size: 20px;");
        builder.CloseComponent();
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "font-medium text-sm sidebar-link-text whitespace-nowrap");
        builder.AddContent(10, app.Name);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The handlers are attached before the first load, so an applications-changed event during
    /// loading still triggers a refresh.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        LayoutService.OnMajorUpdate += StateHasChanged;
        LayoutService.OnApplicationsChanged += RefreshMenu;
        Navigation.LocationChanged += HandleLocationChanged;
        await LoadUserMenu();
    }

    /// <summary>
    /// An event handler, hence async void. InvokeAsync marshals the re-render onto the renderer's
    /// context after the reload finishes.
    /// </summary>
    private async void RefreshMenu()
    {
        await LoadUserMenu();
        await InvokeAsync(StateHasChanged);
    }

    private async void HandleLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
    {
        // The `active` flag on each menu link is computed in IsActive() based
        // on the current URL. Without re-rendering on location change the
        // highlight stays on whatever page first loaded.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Detaches all three handlers so that LayoutService and NavigationManager stop calling into a
    /// disposed component.
    /// </summary>
    public void Dispose()
    {
        LayoutService.OnMajorUpdate -= StateHasChanged;
        LayoutService.OnApplicationsChanged -= RefreshMenu;
        Navigation.LocationChanged -= HandleLocationChanged;
    }

    /// <summary>
    /// Any failure, whether HTTP or JSON, is only written to the console. If the first load fails,
    /// UserApplications stays null and the Applications section is simply omitted.
    /// </summary>
    private async Task LoadUserMenu()
    {
        try
        {
            var client = ClientFactory.CreateClient("identity");
            UserApplications = await client.GetFromJsonAsync<List<ApplicationDefinition>>("/api/applications/menu");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error loading menu: {ex.Message}");
        }
    }

    /// <summary>
    /// Looks up a public method named "Logout" on the provider's runtime type and invokes it with
    /// no arguments. If no such method exists, nothing happens and no navigation occurs.
    /// </summary>
    private async Task LogoutAsync()
    {
        var logoutMethod = AuthStateProvider.GetType().GetMethod("Logout");
        if (logoutMethod != null)
        {
            logoutMethod.Invoke(AuthStateProvider, null);
            Navigation.NavigateTo("/login");
        }
    }

    /// <summary>
    /// Example: with the current path "workflows/definitions?x=1", the normalized path is
    /// "workflows/definitions". Href "workflows" matches via the "workflows/" prefix, and
    /// "workflows/definitions" matches exactly, so both links are highlighted.
    /// </summary>
    private bool IsActive(string href)
    {
        var current = Navigation.ToBaseRelativePath(Navigation.Uri);

        // Home (href == "") is only active on the exact root URL. Without
        // the explicit case, StartsWith("") always matches, which would
        // light up Dashboard while the user is on /workflows.
        if (string.IsNullOrEmpty(href))
        {
            return string.IsNullOrEmpty(current);
        }

        // Drops the query string and fragment, then any trailing slash, so "tasks/?id=3" compares
        // as "tasks".
        var currentNormalized = current.Split('?')[0].Split('#')[0].TrimEnd('/');
        var hrefNormalized = href.TrimEnd('/');

        // An href made only of slashes, such as "/", trims to empty and is then treated like the
        // root link.
        if (string.IsNullOrEmpty(hrefNormalized))
        {
            return string.IsNullOrEmpty(currentNormalized);
        }

        // Exact match OR a deeper path under the menu item. With an explicit
        // trailing '/' guard so that 'workflows' doesn't accidentally match
        // 'workflows-archive'.
        return currentNormalized.Equals(hrefNormalized, StringComparison.OrdinalIgnoreCase)
            || currentNormalized.StartsWith(hrefNormalized + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns a class string marked with an accent bar for the current page and a dimmed,
    /// hover-brightening style otherwise.
    /// </summary>
    private string GetActiveClass(string href)
    {
        if (IsActive(href))
        {
            return "text-accent bg-white/5 relative before:absolute before:left-0 before:w-1 before:h-8 before:bg-accent before:shadow-[0_0_12px_var(--accent)]";
        }
        return "text-on-surface-variant opacity-60 hover:opacity-100 hover:bg-white/5";
    }

    /// <summary>
    /// Case-sensitive substring checks where the first match wins. For example, "PersonSettings"
    /// returns "settings", because the Settings check runs before the Person check. An empty or
    /// null name gives "apps", and unmatched names give "extension".
    /// </summary>
    private string MapIcon(string mudIcon)
    {
        if (string.IsNullOrEmpty(mudIcon)) return "apps";
        if (mudIcon.Contains("Chart")) return "bar_chart";
        if (mudIcon.Contains("Settings")) return "settings";
        if (mudIcon.Contains("Person")) return "person";
        if (mudIcon.Contains("Email")) return "email";
        return "extension";
    }
}
