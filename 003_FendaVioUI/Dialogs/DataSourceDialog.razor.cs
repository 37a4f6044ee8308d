/*
 * Edits a data source definition in a dialog and returns the same DataSource instance as the Ok
 * result only when the form validates. OnInitialized treats a definition with a null or empty name
 * as a new entry.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using MudBlazor;
using FendaVio.Shared.Models;
using FendaVio.Shared.Resources;
using System.Threading.Tasks;

namespace FendaVio.UI.Dialogs
{
    [Authorize]
    public partial class DataSourceDialog : ComponentBase
    {
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
        [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = null!;
        [Parameter] public DataSourceDefinition DataSource { get; set; } = new();
        
        private bool _isNew;
        private MudForm _form = null!;

        protected override void OnInitialized()
        {
            // Set once at initialization, so typing a name afterwards does not change this flag.
            _isNew = string.IsNullOrEmpty(DataSource.Name);
        }

        private void Cancel() => MudDialog.Cancel();

        private async Task Submit()
        {
            if (_form is null) return;
            await _form.Validate();
            // When validation fails, the dialog stays open and no result is returned.
            if (_form.IsValid)
            {
                MudDialog.Close(DialogResult.Ok(DataSource));
            }
        }
    }
}
