/*
 * Admin-only page code that lists application definitions from the "identity" client's
 * /api/applications endpoint and lets the user create, edit and delete them or open their
 * permissions. Each change goes through a MudBlazor dialog or message box and then a POST, PUT or
 * DELETE call. On success it shows a localized snackbar, re-fetches AppList and calls
 * LayoutService.NotifyApplicationsChanged. On a non-success status, the response body text is
 * appended to a localized error snackbar.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using MudBlazor;
using FendaVio.Shared.Models;
using FendaVio.Shared.Resources;
using FendaVio.UI.Dialogs;
using FendaVio.UI.Services;

namespace FendaVio.UI.Pages.Applications;

[Authorize]
[Authorize(Roles = "SuperAdmin, Admin")]
public partial class Index
{
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
    [Inject] private LayoutService LayoutService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private IHttpClientFactory ClientFactory { get; set; } = default!;

    /// <summary>
    /// Backing list for the table. It starts empty so the page can render before the first fetch
    /// finishes, and each load replaces it as a whole.
    /// </summary>
    private List<ApplicationDefinition> AppList = new();

    protected override async Task OnInitializedAsync()
    {
        await LoadApplications();
    }

    private async Task LoadApplications()
    {
        try
        {
            var client = ClientFactory.CreateClient("identity");
            var res = await client.GetFromJsonAsync<List<ApplicationDefinition>>("/api/applications");
            // A null JSON body becomes an empty list rather than leaving AppList null.
            AppList = res ?? new List<ApplicationDefinition>();
        }
        catch (Exception ex)
        {
            // GetFromJsonAsync throws on a non-success status, so HTTP errors and bad JSON both
            // land here. AppList then keeps its previous contents.
            Snackbar.Add($"{Loc["AppIndex_ErrLoad"]} {ex.Message}", Severity.Error);
        }
    }

    private async Task OpenCreateDialog()
    {
        // A new definition with Id Guid.Empty goes to the same ApplicationDialog that the edit
        // path opens with an existing row.
        var parameters = new DialogParameters
        {
            ["Application"] = new ApplicationDefinition { Id = Guid.Empty }
        };

        var options = new DialogOptions
        {
            CloseOnEscapeKey = true,
            MaxWidth = MaxWidth.Small,
            FullWidth = true
        };

        var dialog = await DialogService.ShowAsync<ApplicationDialog>(Loc["AppIndex_BtnAdd"], parameters, options);
        var result = await dialog.Result;

        // A null result, a cancel, or Data that is not an ApplicationDefinition all end the method
        // without any request.
        if (result is not null && !result.Canceled)
        {
            if (result.Data is ApplicationDefinition newApp)
            {
                var client = ClientFactory.CreateClient("identity");
                var response = await client.PostAsJsonAsync("/api/applications", newApp);
                if (response.IsSuccessStatusCode)
                {
                    Snackbar.Add(Loc["AppIndex_MsgAdded"], Severity.Success);
                    await LoadApplications();
                    LayoutService.NotifyApplicationsChanged();
                }
                else
                {
                    var content = await response.Content.ReadAsStringAsync();
                    Snackbar.Add($"{Loc["AppIndex_ErrAdd"]} {content}", Severity.Error);
                }
            }
        }
    }

    private async Task OpenEditDialog(ApplicationDefinition app)
    {
        var parameters = new DialogParameters
        {
            ["Application"] = app
        };

        var options = new DialogOptions
        {
            CloseOnEscapeKey = true,
            MaxWidth = MaxWidth.Small,
            FullWidth = true
        };

        var dialog = await DialogService.ShowAsync<ApplicationDialog>(Loc["AppDialog_TitleEdit"], parameters, options);
        var result = await dialog.Result;
        // The same instance from AppList was handed to the dialog, so re-fetching puts server
        // values back in the table whenever nothing is saved.
        if (result is null || result.Canceled) await LoadApplications(); // the dialog edited the row itself

        if (result is not null && !result.Canceled)
        {
            if (result.Data is ApplicationDefinition updatedApp)
            {
                var client = ClientFactory.CreateClient("identity");
                // The URL takes the Id from the object the dialog returned, not from the app
                // argument.
                var response = await client.PutAsJsonAsync($"/api/applications/{updatedApp.Id}", updatedApp);
                if (response.IsSuccessStatusCode)
                {
                    Snackbar.Add(Loc["AppIndex_MsgUpdated"], Severity.Success);
                    await LoadApplications();
                    LayoutService.NotifyApplicationsChanged();
                }
                else
                {
                    var content = await response.Content.ReadAsStringAsync();
                    Snackbar.Add($"{Loc["AppIndex_ErrUpdate"]} {content}", Severity.Error);
                }
            }
        }
    }

    private async Task DeleteApplication(ApplicationDefinition app)
    {
        // The message fills the localized template's placeholder with app.Name. The null argument
        // leaves out the middle button, so only Delete or Cancel is offered.
        var confirm = await DialogService.ShowMessageBoxAsync(
            Loc["AppIndex_DelConfirmTitle"],
            string.Format(Loc["AppIndex_DelConfirmMsg"], app.Name),
            Loc["AppIndex_BtnDelete"],
            null,
            Loc["AppIndex_BtnCancel"]);

        // The box returns a bool?, so only an explicit true deletes. Cancel or dismissing the box
        // does nothing.
        if (confirm == true)
        {
            var client = ClientFactory.CreateClient("identity");
            var response = await client.DeleteAsync($"/api/applications/{app.Id}");
            if (response.IsSuccessStatusCode)
            {
                Snackbar.Add(Loc["AppIndex_MsgDeleted"], Severity.Success);
                await LoadApplications();
                LayoutService.NotifyApplicationsChanged();
            }
            else
            {
                var content = await response.Content.ReadAsStringAsync();
                Snackbar.Add($"{Loc["AppIndex_ErrDelete"]} {content}", Severity.Error);
            }
        }
    }

    private async Task OpenPermissionsDialog(ApplicationDefinition app)
    {
        var parameters = new DialogParameters
        {
            ["ApplicationId"] = app.Id,
            ["ApplicationName"] = app.Name
        };

        var options = new DialogOptions
        {
            CloseOnEscapeKey = true,
            MaxWidth = MaxWidth.Medium,
            FullWidth = true
        };

        var dialog = await DialogService.ShowAsync<ApplicationPermissionsDialog>(Loc["AppPerms_Title"], parameters, options);
        // No reload or request happens here. A null result fails the pattern match, and only a
        // non-canceled close notifies the layout.
        if (await dialog.Result is { Canceled: false }) LayoutService.NotifyApplicationsChanged();
    }
}
