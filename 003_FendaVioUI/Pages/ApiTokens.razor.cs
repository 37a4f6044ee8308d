/*
 * Blazor page for authorized users that lists API tokens fetched from /api/apitokens through the
 * "identity" HTTP client, opens a dialog to create one, and revokes a token after a confirmation
 * prompt. Each server call reads the "FendaVioToken" claim from the cascaded authentication state
 * and sends it as a bearer header when it is present. A successful create or revoke reloads the
 * list through the same load routine. That routine toggles the Loading flag and shows failures as
 * error snackbars instead of throwing.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Localization;
using MudBlazor;
using FendaVio.Shared.Resources;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace FendaVio.UI.Pages;

[Authorize]
public partial class ApiTokens : ComponentBase
{
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IHttpClientFactory ClientFactory { get; set; } = default!;

    [CascadingParameter] private Task<AuthenticationState> AuthenticationStateTask { get; set; } = default!;

    /// <summary>
    /// Starts true so the page counts as loading before the first fetch completes.
    /// </summary>
    private bool Loading = true;
    /// <summary>
    /// Stays null until a fetch succeeds; a failed reload keeps the previous list because the
    /// exception is thrown before the assignment.
    /// </summary>
    private List<ApiTokenDto>? tokens;

    public class ApiTokenDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public string Prefix { get; set; } = "";
        public DateTime CreatedAt { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public DateTime? LastUsedAt { get; set; }
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadTokens();
    }

    private async Task LoadTokens()
    {
        Loading = true;
        try
        {
            var authState = await AuthenticationStateTask;
            // Without the claim, the request goes out with no Authorization header rather than
            // failing here.
            var token = authState.User.FindFirst("FendaVioToken")?.Value;
            // Each call creates its own client, so setting its default headers does not leak into
            // other requests.
            var client = ClientFactory.CreateClient("identity");
            if (!string.IsNullOrEmpty(token))
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }

            tokens = await client.GetFromJsonAsync<List<ApiTokenDto>>("/api/apitokens");
        }
        catch (Exception ex)
        {
            // The exception message is appended directly to the localized prefix, so the resource
            // string must carry any separator.
            Snackbar.Add($"{Loc["ApiTokens_LoadError"]}{ex.Message}", Severity.Error);
        }
        finally
        {
            // Runs on both success and error, so the loading state always clears.
            Loading = false;
        }
    }

    private async Task OpenCreateDialog()
    {
        var options = new DialogOptions { CloseButton = false, CloseOnEscapeKey = true, MaxWidth = MaxWidth.Large, FullWidth = true };
        var dialog = await DialogService.ShowAsync<FendaVio.UI.Dialogs.CreateApiTokenDialog>(Loc["ApiTokens_CreateDialogTitle"], options);
        var result = await dialog.Result;
        // Only a non-canceled result triggers a reload; cancel or Escape leaves the list
        // untouched.
        if (result != null && !result.Canceled)
        {
            await LoadTokens();
        }
    }

    private async Task RevokeToken(ApiTokenDto token)
    {
        bool? confirmed = await DialogService.ShowMessageBoxAsync(
            Loc["ApiTokens_RevokeConfirmTitle"],
            string.Format(Loc["ApiTokens_RevokeConfirmBody"], token.Name),
            yesText: Loc["ApiTokens_BtnDelete"], cancelText: Loc["ApiTokens_BtnCancel"],
            options: new DialogOptions { CloseButton = false, MaxWidth = MaxWidth.ExtraSmall });
            
        // Only an explicit yes proceeds; a false or null result does nothing.
        if (confirmed == true)
        {
            try
            {
                var authState = await AuthenticationStateTask;
                var userToken = authState.User.FindFirst("FendaVioToken")?.Value;
                var client = ClientFactory.CreateClient("identity");
                if (!string.IsNullOrEmpty(userToken))
                {
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", userToken);
                }

                var response = await client.DeleteAsync($"/api/apitokens/{token.Id}");
                // A non-success status shows a generic message without the code, while transport
                // errors and other exceptions reach the catch with their message.
                if (response.IsSuccessStatusCode)
                {
                    Snackbar.Add(Loc["ApiTokens_RevokeSuccess"], Severity.Success);
                    // Reloading after success drops the revoked token from the shown list.
                    await LoadTokens();
                }
                else
                {
                    Snackbar.Add(Loc["ApiTokens_RevokeFailed"], Severity.Error);
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add($"{Loc["ApiTokens_RevokeError"]}{ex.Message}", Severity.Error);
            }
        }
    }
}
