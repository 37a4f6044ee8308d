/*
 * Shows app-wide toast messages and closes each one automatically after a delay. When the
 * component initializes, it subscribes to the toast service's OnToast event. Each incoming toast
 * is appended to a list on the renderer's context and shown at once, and a five-second timer is
 * started to remove it again. The close button removes a toast early. Helper switches turn the
 * toast type into a header colour, an icon, a close-button style and a localized title. Dispose
 * unsubscribes from the service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using FendaVio.Shared.Resources;
using FendaVio.UI.Services;

namespace FendaVio.UI.Components;

/// <summary>
/// Uygulama genelinde toast (mesaj bildirimleri) listesini gösteren ve
/// zamanlanmış olarak otomatik kapatan konteyner bileşeni.
/// </summary>
[Authorize]
public class ToastContainer : ComponentBase, IDisposable
{
    [Inject] private ToastService ToastService { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = null!;

    /// <summary>
    /// Shared by rendering, the event handler, the timer callback and the close button. Toasts are
    /// rendered in arrival order, so the newest appears last.
    /// </summary>
    private List<ToastMessage> _toasts = [];

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "toast-container position-fixed top-0 end-0 p-3");
        __builder.AddAttribute(2, "style", "z-index: 1100;");
        foreach (var toast in _toasts)
        {
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "toast show");
            __builder.AddAttribute(5, "role", "alert");
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "toast-header " + GetHeaderClass(toast.Type));
            __builder.OpenElement(8, "i");
            __builder.AddAttribute(9, "class", "bi " + GetIcon(toast.Type) + " me-2");
            __builder.CloseElement();
            __builder.AddMarkupContent(10, "\r\n                ");
            __builder.OpenElement(11, "strong");
            __builder.AddAttribute(12, "class", "me-auto");
            __builder.AddContent(13, GetTitle(toast.Type));
            __builder.CloseElement();
            __builder.AddMarkupContent(14, "\r\n                ");
            __builder.OpenElement(15, "small");
            // Formats the time in 24-hour form, so a toast raised at 2:05 PM shows "14:05".
            __builder.AddContent(16, toast.Time.ToString("HH:mm"));
            __builder.CloseElement();
            __builder.AddMarkupContent(17, "\r\n                ");
            __builder.OpenElement(18, "button");
            __builder.AddAttribute(19, "type", "button");
            __builder.AddAttribute(20, "class", "btn-close " + GetCloseClass(toast.Type));
            // The receiver is this component, so Blazor re-renders it after RemoveToast runs. That
            // is why RemoveToast does not call StateHasChanged itself.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(21, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => RemoveToast(toast)));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(22, "\r\n            ");
            __builder.OpenElement(23, "div");
            __builder.AddAttribute(24, "class", "toast-body");
            __builder.AddContent(25, toast.Message);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        ToastService.OnToast += HandleToast;
    }

    private void HandleToast(ToastMessage toast)
    {
        // OnToast may be raised off the renderer's thread. InvokeAsync moves the list change and
        // the re-render onto the component's dispatcher.
        InvokeAsync(() => { _toasts.Add(toast); StateHasChanged(); });

        // Otomatik kapat (5 saniye sonra)
        _ = Task.Delay(5000).ContinueWith(_ => InvokeAsync(() =>
        {
            // If the user already closed this toast, List.Remove finds nothing and returns false,
            // so the timer's removal is harmless.
            _toasts.Remove(toast);
            StateHasChanged();
        }));
    }

    private void RemoveToast(ToastMessage toast)
    {
        _toasts.Remove(toast);
    }

    /// <summary>
    /// An unrecognised type gets an empty string, so the header keeps only the base "toast-header"
    /// class.
    /// </summary>
    private string GetHeaderClass(ToastType type) => type switch
    {
        ToastType.Success => "bg-success text-white",
        ToastType.Error => "bg-danger text-white",
        ToastType.Warning => "bg-warning text-dark",
        ToastType.Info => "bg-info text-white",
        _ => ""
    };

    /// <summary>
    /// Warning headers use dark text, so Warning and unrecognised types keep the default dark close
    /// icon.
    /// </summary>
    private string GetCloseClass(ToastType type) => type switch
    {
        ToastType.Success or ToastType.Error or ToastType.Info => "btn-close-white",
        _ => ""
    };

    private string GetIcon(ToastType type) => type switch
    {
        ToastType.Success => "bi-check-circle-fill",
        ToastType.Error => "bi-x-circle-fill",
        ToastType.Warning => "bi-exclamation-triangle-fill",
        ToastType.Info => "bi-info-circle-fill",
        _ => ""
    };

    private string GetTitle(ToastType type) => type switch
    {
        ToastType.Success => Loc["Toast_Success"].ToString(),
        ToastType.Error => Loc["Toast_Error"].ToString(),
        ToastType.Warning => Loc["Toast_Warning"].ToString(),
        ToastType.Info => Loc["Toast_Info"].ToString(),
        _ => ""
    };

    public void Dispose()
    {
        // Unsubscribing stops the service from calling into this component after it leaves the
        // page.
        ToastService.OnToast -= HandleToast;
    }
}
