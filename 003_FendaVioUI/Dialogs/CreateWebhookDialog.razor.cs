/*
 * Gathers a webhook name, URL and set of chosen events in a MudBlazor dialog and returns them to
 * the caller. Submit copies SelectedEvents into the request's Events list, then closes the dialog
 * with the request as an Ok result. Cancel closes it with no data.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Localization;
using MudBlazor;
using FendaVio.Shared.Resources;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FendaVio.UI.Dialogs
{
    [Authorize]
    public partial class CreateWebhookDialog : ComponentBase
    {
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
        [CascadingParameter] private Task<AuthenticationState> AuthenticationStateTask { get; set; } = null!;
        [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = null!;

        [Parameter] public List<string> AvailableEvents { get; set; } = new();

        private CreateWebhookRequest WebhookRequest { get; set; } = new();
        /// <summary>
        /// Starts as an empty set, so submitting with nothing chosen gives an empty Events list,
        /// not null.
        /// </summary>
        private IReadOnlyCollection<string> SelectedEvents { get; set; } = new HashSet<string>();

        private void Cancel() => MudDialog.Cancel();

        private async Task Submit()
        {
            // Events is filled only here, at submit time, so a selection of {"a","b"} becomes a
            // list of the two in the set's enumeration order.
            WebhookRequest.Events = SelectedEvents.ToList();
            var authState = await AuthenticationStateTask;
            var userToken = authState.User.FindFirst("FendaVioToken")?.Value;
            MudDialog.Close(DialogResult.Ok(WebhookRequest));
        }

        public class CreateWebhookRequest
        {
            public string Name { get; set; } = "";
            public string Url { get; set; } = "";
            public List<string> Events { get; set; } = new();
        }
    }
}
