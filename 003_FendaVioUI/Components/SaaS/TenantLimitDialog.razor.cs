/*
 * Shows a MudBlazor dialog for editing a tenant's user limit and active flag. The numeric field
 * and the switch write each change straight into the Tenant parameter as it happens, not when Save
 * is pressed. Save closes the dialog with an Ok result carrying that Tenant. Cancel closes it as
 * cancelled with no data. The dialog instance is cascaded in from the enclosing MudBlazor dialog,
 * and both buttons depend on it to close.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using FendaVio.Shared.Models;
using FendaVio.Shared.Resources;

namespace FendaVio.UI.Components.SaaS;

[Authorize]
public class TenantLimitDialog : ComponentBase
{
    /// <summary>
    /// Provided by the surrounding dialog host, and needed for Submit and Cancel to close the
    /// dialog.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = null!;

    [Parameter]
    public Tenant Tenant { get; set; } = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudNumericField<int>>(2);
            content.AddComponentParameter(3, "Label", Loc["TenantLmtDlg_MaxUsers"].Value);
            // The numeric field is given 1 as its minimum, so MaxUsers is meant to stay at 1 or
            // more.
            content.AddComponentParameter(4, "Min", 1);
            content.AddComponentParameter(5, "Value", Tenant.MaxUsers);
            // Each change is assigned directly to Tenant.MaxUsers, so the object is already
            // updated before Save is pressed.
            content.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<int>(this, value => Tenant.MaxUsers = value));
            content.CloseComponent();
            content.AddMarkupContent(7, "\r\n        ");
            content.OpenComponent<MudSwitch<bool>>(8);
            content.AddComponentParameter(9, "Label", Loc["TenantLmtDlg_Active"].Value);
            content.AddComponentParameter(10, "Color", Color.Success);
            content.AddComponentParameter(11, "Value", Tenant.IsActive);
            content.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => Tenant.IsActive = value));
            content.CloseComponent();
        }));
        builder.AddAttribute(13, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(14);
            actions.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(16, "ChildContent", (RenderFragment)(text => text.AddContent(17, Loc["TenantLmtDlg_BtnCancel"].Value)));
            actions.CloseComponent();
            actions.AddMarkupContent(18, "\r\n        ");
            actions.OpenComponent<MudButton>(19);
            actions.AddComponentParameter(20, "Color", Color.Primary);
            actions.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
            actions.AddAttribute(22, "ChildContent", (RenderFragment)(text => text.AddContent(23, Loc["TenantLmtDlg_BtnSave"].Value)));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Returns the same Tenant object the fields have been editing as the dialog's Ok data.
    /// </summary>
    private void Submit() => MudDialog.Close(DialogResult.Ok(Tenant));

    private void Cancel() => MudDialog.Cancel();
}
