/*
 * Builds the app's root render tree in C# instead of markup. Authentication state cascades around
 * a Router that looks for pages in the app assembly and in the assembly holding ToastService. A
 * matched route renders through AuthorizeRouteView inside AppErrorBoundary, using MainLayout as
 * the default, and focus then moves to the page's h1. A failed authorization redirects to login
 * when nobody is signed in and shows an alert otherwise. An unmatched address gets a page title
 * and a message inside MainLayout.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using FendaVio.UI.Components;
using FendaVio.UI.Layouts;
using FendaVio.UI.Services;

namespace FendaVio.App.Components;

public class Routes : ComponentBase
{
    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match frames across renders, so each
    /// number must stay with its own call when this code is edited.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingAuthenticationState>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)RenderRouter);
        builder.CloseComponent();
    }

    private void RenderRouter(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(2);
        builder.AddComponentParameter(3, "AppAssembly", typeof(MauiProgram).Assembly);
        builder.AddComponentParameter(4, "AdditionalAssemblies", new[] { typeof(ToastService).Assembly });
        builder.AddAttribute(5, "Found", (RenderFragment<RouteData>)RenderFound);
        builder.AddAttribute(18, "NotFound", (RenderFragment)RenderNotFound);
        builder.CloseComponent();
    }

    private static RenderFragment RenderFound(RouteData routeData) => builder =>
    {
        builder.OpenComponent<AppErrorBoundary>(6);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<AuthorizeRouteView>(8);
            content.AddComponentParameter(9, "RouteData", routeData);
            content.AddComponentParameter(10, "DefaultLayout", typeof(MainLayout));
            content.AddAttribute(11, "NotAuthorized", (RenderFragment<AuthenticationState>)RenderNotAuthorized);
            content.CloseComponent();
        }));
        builder.CloseComponent();

        // This is a sibling of the error boundary, not inside it, and after each navigation it
        // focuses the first element that matches the h1 selector.
        builder.OpenComponent<FocusOnNavigate>(15);
        builder.AddComponentParameter(16, "RouteData", routeData);
        builder.AddComponentParameter(17, "Selector", "h1");
        builder.CloseComponent();
    };

    private static RenderFragment RenderNotAuthorized(AuthenticationState context) => builder =>
    {
        // A null Identity counts as not signed in, so anonymous users go to RedirectToLogin, while
        // signed-in users who fail authorization see the alert instead.
        if (context.User.Identity?.IsAuthenticated != true)
        {
            builder.OpenComponent<RedirectToLogin>(12);
            builder.CloseComponent();
        }
        else
        {
            builder.AddMarkupContent(13, "<p role=\"alert\">Bu sayfayı görüntüleme yetkiniz yok.</p>");
        }
    };

    private static void RenderNotFound(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(19);
        builder.AddAttribute(20, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(21, "Bulunamadı");
        }));
        builder.CloseComponent();

        // No RouteView supplies a layout on this path, so LayoutView wraps the message in
        // MainLayout explicitly.
        builder.OpenComponent<LayoutView>(23);
        builder.AddComponentParameter(24, "Layout", typeof(MainLayout));
        builder.AddAttribute(25, "ChildContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(26, "<p role=\"alert\">Üzgünüz, bu adreste hiçbir şey yok.</p>");
        }));
        builder.CloseComponent();
    }
}
