/*
 * Renders a MudBlazor dialog to add or edit an organization definition of a given Type, such as
 * Department, Title or Position. The caller passes the Definition object, and the form fields
 * write into it through ValueChanged callbacks. The caller also passes the definition and user
 * lists that fill the parent and manager dropdowns. Type decides which fields appear: the name
 * always, a parent picker unless Type is "Title", and a manager picker only for "Department".
 * Submit validates the captured MudForm, then PUTs or POSTs the object through the "identity"
 * client and reports the result in a Snackbar. On success it calls OnSaved and closes with
 * Ok(true); on failure the dialog stays open.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using MudBlazor;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Resources;
using Microsoft.Extensions.Localization;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace FendaVio.UI.Dialogs
{
    [Authorize]
    public class DefinitionDialog : ComponentBase
    {
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

        /// <summary>
        /// Field edits are written into this object as the user types, before Submit. The same
        /// instance is what gets serialized and sent.
        /// </summary>
        [Parameter] public OrganizationDefinitionDto Definition { get; set; } = new();
        /// <summary>
        /// Compared as an exact string. Any value other than "Title" or "Department" gets the
        /// parent picker under the parent-title label. GetTabName shows such a value as is.
        /// </summary>
        [Parameter] public string Type { get; set; } = "Department";
        /// <summary>
        /// Selects the title text and icon, and whether Submit uses PUT to the item URL or POST to
        /// the collection.
        /// </summary>
        [Parameter] public bool IsEditMode { get; set; } = false;
        /// <summary>
        /// The source for parent options. It is filtered to the same Type, and the edited
        /// definition's own Id is excluded.
        /// </summary>
        [Parameter] public List<OrganizationDefinitionDto> AllDefinitions { get; set; } = new();
        /// <summary>
        /// The source for manager options, listed in the given order with each user's Email as the
        /// value.
        /// </summary>
        [Parameter] public List<UserDto> AllUsers { get; set; } = new();
        
        /// <summary>
        /// Awaited only after a successful save, before the dialog closes.
        /// </summary>
        [Parameter] public EventCallback OnSaved { get; set; }

        [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        [Inject] private System.Net.Http.IHttpClientFactory ClientFactory { get; set; } = default!;

        /// <summary>
        /// Set by the reference capture in RenderContent. Submit calls Validate on it, so it must
        /// have rendered at least once.
        /// </summary>
        private MudForm form = default!;
        /// <summary>
        /// Kept in sync through IsValidChanged. Submit checks form.IsValid directly after
        /// validating rather than reading this field.
        /// </summary>
        private bool success;
        private bool isSaving = false;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddComponentParameter(1, "Class", "rounded-3xl overflow-hidden border border-outline-variant/10 shadow-2xl bg-surface-container-low dark:bg-[#121212]");
            builder.AddAttribute(2, "TitleContent", (RenderFragment)RenderTitle);
            builder.AddAttribute(3, "DialogContent", (RenderFragment)RenderContent);
            builder.AddAttribute(4, "DialogActions", (RenderFragment)RenderActions);
            builder.CloseComponent();
        }

        private void RenderTitle(RenderTreeBuilder builder)
        {
            // The localized templates hold a "{0}" placeholder that is filled with string Replace.
            // Only that exact token changes, and other braces in the text stay as they are.
            var title = IsEditMode
                ? Loc["DefDlg_TitleEdit"].ToString().Replace("{0}", GetTabName(Type))
                : Loc["DefDlg_TitleAdd"].ToString().Replace("{0}", GetTabName(Type));

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "px-6 py-5 border-b border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a] flex items-center justify-between");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "flex items-center gap-2.5");
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "material-symbols-outlined text-primary text-[20px]");
            builder.AddContent(6, IsEditMode ? "edit_document" : "add_circle");
            builder.CloseElement();
            builder.OpenElement(7, "h2");
            builder.AddAttribute(8, "class", "font-headline text-sm font-bold text-on-surface uppercase tracking-wider");
            builder.AddContent(9, title);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "type", "button");
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddAttribute(13, "class", "w-8 h-8 rounded-full hover:bg-surface-container-high dark:hover:bg-[#2c2c2c] flex items-center justify-center transition-all text-on-surface-variant hover:scale-105 active:scale-95");
            builder.AddMarkupContent(14, "<span class=\"material-symbols-outlined text-[18px]\">close</span>");
            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudForm>(0);
            builder.AddComponentParameter(1, "IsValid", success);
            // Two-way binding for the form's validity flag. Each change MudForm reports updates
            // success.
            builder.AddComponentParameter(2, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => success = value));
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)RenderFormFields);
            // Captures the rendered MudForm instance so Submit can run validation on demand.
            builder.AddComponentReferenceCapture(4, reference => form = (MudForm)reference);
            builder.CloseComponent();
        }

        private void RenderFormFields(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "p-6 space-y-5");

            builder.OpenComponent<MudTextField<string>>(2);
            builder.AddComponentParameter(3, "Label", Loc["DefDlg_Name"].ToString());
            builder.AddComponentParameter(4, "Variant", Variant.Outlined);
            builder.AddComponentParameter(5, "Required", true);
            builder.AddComponentParameter(6, "RequiredError", Loc["DefDlg_NameReq"].ToString());
            builder.AddComponentParameter(7, "Class", "text-on-surface");
            builder.AddComponentParameter(8, "Value", Definition.Name);
            // Writes straight into Definition, so the typed name is what Submit sends.
            builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Definition.Name = value));
            builder.CloseComponent();

            // A "Title" definition has no parent picker. Departments get the parent-department
            // label, and every other type gets the parent-title label.
            if (Type != "Title")
            {
                builder.OpenComponent<MudSelect<int?>>(10);
                builder.AddComponentParameter(11, "Label", Type == "Department" ? Loc["DefDlg_ParentDept"].ToString() : Loc["DefDlg_ParentTitle"].ToString());
                builder.AddComponentParameter(12, "Variant", Variant.Outlined);
                builder.AddComponentParameter(13, "AnchorOrigin", Origin.BottomCenter);
                builder.AddComponentParameter(14, "Class", "text-on-surface");
                builder.AddComponentParameter(15, "Value", Definition.ParentId);
                builder.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<int?>(this, value => Definition.ParentId = value));
                builder.AddComponentParameter(17, "ChildContent", (RenderFragment)RenderParentItems);
                builder.CloseComponent();
            }

            // The manager picker holds a string, and the selected value is the user's email rather
            // than an id.
            if (Type == "Department")
            {
                builder.OpenComponent<MudSelect<string>>(18);
                builder.AddComponentParameter(19, "Label", Loc["DefDlg_Manager"].ToString());
                builder.AddComponentParameter(20, "Variant", Variant.Outlined);
                builder.AddComponentParameter(21, "Class", "text-on-surface");
                builder.AddComponentParameter(22, "AnchorOrigin", Origin.BottomCenter);
                builder.AddComponentParameter(23, "Value", Definition.ManagerId);
                builder.AddComponentParameter(24, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Definition.ManagerId = value));
                builder.AddComponentParameter(25, "ChildContent", (RenderFragment)RenderManagerItems);
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// The first item, with a null value, means "no parent". It is followed by same-Type
        /// definitions other than this one, sorted by name. Example: editing Department 5 with
        /// Departments 3, 5 and 7 and a Title 9 in the list gives null, 3 and 7.
        /// </summary>
        private void RenderParentItems(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudSelectItem<int?>>(0);
            builder.AddComponentParameter(1, "Value", (int?)null);
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, Loc["DefDlg_Select"].ToString())));
            builder.CloseComponent();

            if (AllDefinitions != null)
            {
                // Excluding the current Id stops a definition from being offered as its own
                // parent.
                foreach (var def in AllDefinitions.Where(d => d.Type == Type && d.Id != Definition.Id).OrderBy(d => d.Name))
                {
                    builder.OpenComponent<MudSelectItem<int?>>(3);
                    builder.AddComponentParameter(4, "Value", def.Id);
                    builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(b => b.AddContent(0, def.Name)));
                    builder.CloseComponent();
                }
            }
        }

        /// <summary>
        /// An empty-string item stands for "no manager". Each user appears as "First Last (email)"
        /// with the email as the value.
        /// </summary>
        private void RenderManagerItems(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudSelectItem<string>>(0);
            builder.AddComponentParameter(1, "Value", "");
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, Loc["DefDlg_Select"].ToString())));
            builder.CloseComponent();

            if (AllUsers != null)
            {
                foreach (var user in AllUsers)
                {
                    builder.OpenComponent<MudSelectItem<string>>(3);
                    builder.AddComponentParameter(4, "Value", user.Email);
                    builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(b => b.AddContent(0, $"{user.FirstName} {user.LastName} ({user.Email})")));
                    builder.CloseComponent();
                }
            }
        }

        private void RenderActions(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "w-full px-6 py-4.5 border-t border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a] flex justify-end gap-3.5 items-center");

            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "type", "button");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            // Both footer buttons are disabled while saving, so the dialog cannot be cancelled or
            // resubmitted during the request.
            builder.AddAttribute(5, "disabled", isSaving);
            builder.AddAttribute(6, "class", "px-5 py-2.5 rounded-xl border border-outline-variant/10 text-on-surface-variant hover:text-on-surface hover:bg-surface-container-high dark:hover:bg-[#2c2c2c] text-xs font-bold transition-all duration-300 hover:scale-[1.02] active:scale-95");
            builder.AddContent(7, Loc["DefDlg_BtnCancel"].ToString());
            builder.CloseElement();

            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "type", "button");
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
            builder.AddAttribute(11, "disabled", isSaving);
            builder.AddAttribute(12, "class", "px-6 py-2.5 bg-primary text-on-primary hover:brightness-110 active:scale-95 rounded-xl text-xs font-bold shadow-md hover:shadow-lg transition-all duration-300 flex items-center gap-2 hover:scale-[1.02]");
            if (isSaving)
            {
                builder.AddMarkupContent(13, "<div class=\"w-4 h-4 border-2 border-on-primary border-t-transparent rounded-full animate-spin\"></div>");
                builder.OpenElement(14, "span");
                builder.AddContent(15, Loc["DefDlg_BtnSaving"].ToString());
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(16, "<span class=\"material-symbols-outlined text-[16px]\">save</span>");
                builder.OpenElement(17, "span");
                builder.AddContent(18, Loc["DefDlg_BtnSave"].ToString());
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Maps the three known types to localized nouns for the title. Any other type string is
        /// returned unchanged.
        /// </summary>
        private string GetTabName(string type)
        {
            return type switch
            {
                "Department" => Loc["DefDlg_TypeDept"].ToString(),
                "Title" => Loc["DefDlg_TypeTitle"].ToString(),
                "Position" => Loc["DefDlg_TypePosition"].ToString(),
                _ => type
            };
        }

        /// <summary>
        /// Validate runs the field validators, including the required name. When the form is
        /// invalid, no request is sent and isSaving never changes.
        /// </summary>
        private async Task Submit()
        {
            await form.Validate();
            if (!form.IsValid) return;

            isSaving = true;

            try
            {
                var httpClient = ClientFactory.CreateClient("identity");
                HttpResponseMessage response;
                
                if (IsEditMode)
                {
                    response = await httpClient.PutAsJsonAsync($"/api/definitions/{Definition.Id}", Definition);
                }
                else
                {
                    // Type is stamped only on new definitions. In edit mode the object is sent
                    // with whatever Type it already carries.
                    Definition.Type = Type;
                    response = await httpClient.PostAsJsonAsync("/api/definitions", Definition);
                }

                if (response.IsSuccessStatusCode)
                {
                    // On success the order is: the Snackbar message, then the awaited OnSaved so
                    // the caller can refresh, then the close with Ok(true).
                    Snackbar.Add(IsEditMode ? Loc["DefDlg_MsgUpdated"].ToString() : Loc["DefDlg_MsgAdded"].ToString(), Severity.Success);
                    await OnSaved.InvokeAsync();
                    MudDialog.Close(DialogResult.Ok(true));
                }
                else
                {
                    // The server's response body is appended to the error message. The dialog
                    // stays open so the user can retry.
                    var error = await response.Content.ReadAsStringAsync();
                    Snackbar.Add(Loc["DefDlg_MsgError"].ToString() + " " + error, Severity.Error);
                }
            }
            catch (Exception ex)
            {
                // Transport and serialization failures are reported the same way, and the dialog
                // stays open.
                Snackbar.Add(Loc["DefDlg_Error"].ToString() + " " + ex.Message, Severity.Error);
            }
            finally
            {
                // Runs after every outcome, so the buttons re-enable after a failed save.
                isSaving = false;
            }
        }

        /// <summary>
        /// Closes the dialog as cancelled without calling OnSaved.
        /// </summary>
        private void Cancel() => MudDialog.Cancel();
    }
}
