/*
 * Sends a forgot-password request to the identity service and holds loading, success and error
 * state for the page markup. HandleSubmit stamps the base URI onto the shared request, posts it,
 * then records success with a snackbar or an error message.
 */
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Authorization;
using MudBlazor;
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.Extensions.Localization;
using System.Threading.Tasks;
using System;

namespace FendaVio.UI.Pages;

[AllowAnonymous]
[Authorize]
[Layout(typeof(FendaVio.UI.Layouts.AuthLayout))]
[Route("/forgot-password")]
public partial class ForgotPassword : ComponentBase
{
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
    [Inject] ISnackbar Snackbar { get; set; } = default!;
    [Inject] NavigationManager Navigation { get; set; } = default!;
    [Inject] IHttpClientFactory ClientFactory { get; set; } = default!;

    ForgotPasswordRequest _request = new();
    
    private bool _isLoading;
    private bool _isSuccess;
    private string? _error;

    private async Task HandleSubmit()
    {
        // Re-rendering before the await shows the loading state and clears any earlier error
        // during the request.
        _isLoading = true;
        _error = null;
        StateHasChanged();

        try
        {
            // The base URI travels with the form fields in the posted request.
            _request.BaseUrl = Navigation.BaseUri;
            var http = ClientFactory.CreateClient("identity");
            var response = await http.PostAsJsonAsync("api/identity/forgot-password", _request);

            if (response.IsSuccessStatusCode)
            {
                _isSuccess = true;
                Snackbar.Add(Loc["ForgotPwd_SnackbarSuccess"].ToString(), Severity.Success);
            }
            else
            {
                var err = await response.Content.ReadAsStringAsync();
                // A failed status shows the raw response body, or the localized general message
                // when the body is empty.
                _error = string.IsNullOrEmpty(err) ? Loc["ForgotPwd_ErrorGeneral"].ToString() : err;
            }
        }
        catch (Exception ex)
        {
            _error = Loc["ForgotPwd_ErrorConn"].ToString() + ex.Message;
        }
        finally
        {
            // Runs after success, failure or exception, so loading is always cleared.
            _isLoading = false;
            StateHasChanged();
        }
    }

    private void NavigateToLogin()
    {
        Navigation.NavigateTo("/login");
    }
}
