/*
 * Asks the user to confirm through a MudBlazor dialog and answers true only when the dialog closes
 * without being canceled. ShowAsync fills ConfirmationDialog's parameters with the Error color and
 * the delete icon on every call, opens the dialog without a header and closable by Escape, and
 * awaits its result.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using FendaVio.UI.Dialogs;

namespace FendaVio.UI.Components;

/// <summary>Placed once on a page; ShowAsync asks through the ConfirmationDialog and answers whether it was confirmed.</summary>
public class ConfirmDialog : ComponentBase
{
    [Inject] private IDialogService DialogService { get; set; } = default!;

    public async Task<bool> ShowAsync(string title, string message, string confirmText, string cancelText)
    {
        var parameters = new DialogParameters<ConfirmationDialog>
        {
            { x => x.Title, title },
            { x => x.Content, message },
            { x => x.ConfirmText, confirmText },
            { x => x.CancelText, cancelText },
            { x => x.Color, "Error" },
            { x => x.Icon, "delete" }
        };
        var options = new DialogOptions { NoHeader = true, CloseOnEscapeKey = true, MaxWidth = MaxWidth.ExtraSmall, FullWidth = true };
        var dialog = await DialogService.ShowAsync<ConfirmationDialog>(title, parameters, options);
        var result = await dialog.Result;
        // A null result and a cancel, including one from Escape, both count as not confirmed.
        return result is not null && !result.Canceled;
    }
}
