/*
 * Creates an API token in a MudBlazor dialog. Submit posts the name and UTC expiry to
 * /api/apitokens and keeps the returned token text, which CopyToken writes to the clipboard
 * through JavaScript. Failures appear as snackbar messages and leave the dialog open. Close
 * returns Ok only once a token exists, so the caller can tell whether one was created.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using MudBlazor;
using FendaVio.Shared.Resources;
using System.Net.Http.Json;
using System.Text.Json;

namespace FendaVio.UI.Dialogs
{
    /// <summary>Creates a personal API token and shows its secret once; closes with Ok once a token exists.</summary>
    public partial class CreateApiTokenDialog : ComponentBase
    {
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
        [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = null!;
        [Inject] private IHttpClientFactory ClientFactory { get; set; } = null!;
        [Inject] private IJSRuntime JS { get; set; } = null!;
        [Inject] private ISnackbar Snackbar { get; set; } = null!;

        private CreateApiTokenRequest Request { get; set; } = new();
        /// <summary>
        /// The picked expiry, converted to UTC on submit; null leaves ExpiresAt null in the
        /// request.
        /// </summary>
        private DateTime? _expiresAt;
        /// <summary>
        /// Null until a create succeeds, and it decides whether Close cancels or returns Ok.
        /// </summary>
        private string? _createdToken;
        private bool _saving;

        private void Close()
        {
            if (_createdToken is null) MudDialog.Cancel();
            else MudDialog.Close(DialogResult.Ok(true));
        }

        private async Task Submit()
        {
            // The flag stays true across the await and is reset in finally, even when the post
            // throws.
            _saving = true;
            try
            {
                Request.ExpiresAt = _expiresAt?.ToUniversalTime();
                var response = await ClientFactory.CreateClient("identity").PostAsJsonAsync("/api/apitokens", Request);
                // A success body without a string "token" property throws here, and the catch
                // below reports it as a create failure.
                if (response.IsSuccessStatusCode)
                    _createdToken = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
                else
                    Snackbar.Add($"{Loc["ApiTokenDlg_CreateFailed"]} {await response.Content.ReadAsStringAsync()}", Severity.Error);
            }
            catch (Exception ex)
            {
                Snackbar.Add($"{Loc["ApiTokenDlg_CreateFailed"]} {ex.Message}", Severity.Error);
            }
            finally
            {
                _saving = false;
            }
        }

        private async Task CopyToken()
        {
            try
            {
                // The browser can refuse clipboard access; that failure is shown as a warning, not
                // an error.
                await JS.InvokeVoidAsync("navigator.clipboard.writeText", _createdToken);
                Snackbar.Add(Loc["ApiTokenDlg_Copied"], Severity.Success);
            }
            catch (Exception ex)
            {
                Snackbar.Add($"{Loc["ApiTokenDlg_CopyFailed"]} {ex.Message}", Severity.Warning);
            }
        }

        public class CreateApiTokenRequest
        {
            public string Name { get; set; } = "";
            public DateTime? ExpiresAt { get; set; }
        }
    }
}
