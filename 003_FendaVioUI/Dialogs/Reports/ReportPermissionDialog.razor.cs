/*
 * A MudBlazor dialog, built with hand-written render-tree code, for editing who can see one custom
 * report and whether it is published. OnInitializedAsync loads the report's published flag and its
 * permission list through the "reporting" HTTP client into IsChecked and Permissions. The switch,
 * the add form and the remove buttons only change that in-memory state, and the permission editor
 * is rendered only while the switch is on. Submit sends the flag and the whole list in one PUT and
 * closes the dialog with true on success. Cancel closes it and sends nothing.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;

namespace FendaVio.UI.Dialogs.Reports
{
    [Authorize]
    public class ReportPermissionDialog : ComponentBase
    {
        /// <summary>
        /// Cascaded by the MudBlazor dialog host, so the component has to be opened as a dialog for
        /// Submit and Cancel to be able to close it.
        /// </summary>
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
        [Inject] private Microsoft.Extensions.Localization.IStringLocalizer<FendaVio.Shared.Resources.SharedResource> Loc { get; set; } = default!;
        [Inject] private IHttpClientFactory ClientFactory { get; set; } = default!;
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        
        /// <summary>
        /// Used in every API URL and stamped on each permission row added here.
        /// </summary>
        [Parameter] public Guid ReportId { get; set; }
        
        [Parameter] public string ReportName { get; set; } = string.Empty;

        /// <summary>
        /// Working copy of the permissions. The server list replaces it on init, add and remove
        /// change it, and Submit sends it back whole.
        /// </summary>
        private List<CustomReportPermissionDto> Permissions { get; set; } = new();
        
        /// <summary>
        /// Raw value of the select. AddPermission maps "Role" to ReportAccessType.Role and any
        /// other string to User.
        /// </summary>
        private string newAccessType = "Role"; // Role or User
        private string newTargetId = "";
        
        /// <summary>
        /// Published flag loaded from the server. It decides whether the editor is rendered and is
        /// sent as the isPublished query value on save.
        /// </summary>
        private bool IsChecked { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddComponentParameter(1, "Class", "bg-surface-container-low dark:bg-[#1e1e1e] border border-outline-variant/10 rounded-2xl overflow-hidden shadow-2xl");
            // The two private builder methods are passed as fragments that MudDialog renders in
            // its slots. They run against their own builders, so their sequence numbers start
            // again at 0.
            builder.AddComponentParameter(2, "DialogContent", (RenderFragment)BuildDialogContent);
            builder.AddComponentParameter(3, "DialogActions", (RenderFragment)BuildDialogActions);
            builder.CloseComponent();
        }

        private void BuildDialogContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "px-6 pt-6 pb-2");
            builder.AddMarkupContent(2, "<h2 class=\"text-lg font-black text-on-surface tracking-tight flex items-center gap-2 mb-4\"><span class=\"material-symbols-outlined text-primary text-[24px]\">share</span> Rapor Yetkilendirme</h2>");

            builder.OpenElement(3, "p");
            builder.AddAttribute(4, "class", "text-sm font-medium text-on-surface-variant mb-6 bg-surface-container px-3 py-2 rounded-lg border border-outline-variant/10");
            builder.AddMarkupContent(5, "<strong>Rapor:</strong> ");
            builder.AddContent(6, ReportName);
            builder.CloseElement();

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "mb-6 flex items-center justify-between p-4 bg-surface-container rounded-xl border border-outline-variant/10");
            builder.AddMarkupContent(9, "<div><h4 class=\"text-sm font-bold text-on-surface\">Yayın Durumu</h4> <p class=\"text-xs text-on-surface-variant\">Bu rapor diğer kullanıcılarla paylaşılsın mı?</p></div>");
            builder.OpenComponent<MudSwitch<bool>>(10);
            builder.AddComponentParameter(11, "Color", Color.Primary);
            builder.AddComponentParameter(12, "Class", "m-0");
            builder.AddComponentParameter(13, "Value", IsChecked);
            // The callback is created with this component as receiver, so the component re-renders
            // after the assignment and the editor appears or disappears at once.
            builder.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => IsChecked = value));
            builder.CloseComponent();
            builder.CloseElement();

            // When the switch is off, the editor is hidden but Permissions keeps its entries, and
            // they are still sent on Submit.
            if (IsChecked)
            {
                // Writes into the same builder, which is why its sequence numbers start at 20,
                // clear of the 0–14 used here.
                BuildPermissionEditor(builder);
            }

            builder.CloseElement();
        }

        private void BuildPermissionEditor(RenderTreeBuilder builder)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "bg-surface-container-low border border-outline-variant/10 p-4 rounded-xl space-y-4");
            builder.AddMarkupContent(22, "<h4 class=\"text-xs font-bold text-on-surface-variant uppercase tracking-widest flex items-center gap-2\"><span class=\"material-symbols-outlined text-[16px]\">person_add</span> Yeni Yetki Ekle</h4>");

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "flex items-center gap-3");

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "w-1/3");
            builder.OpenComponent<MudSelect<string>>(27);
            builder.AddComponentParameter(28, "Variant", Variant.Outlined);
            builder.AddComponentParameter(29, "Margin", Margin.Dense);
            builder.AddComponentParameter(30, "Dense", true);
            builder.AddComponentParameter(31, "Class", "text-sm");
            builder.AddComponentParameter(32, "Value", newAccessType);
            builder.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<string>(this, value => newAccessType = value));
            // The item values "Role" and "User" must match the string that AddPermission compares
            // against.
            builder.AddComponentParameter(34, "ChildContent", (RenderFragment)(selectBuilder =>
            {
                selectBuilder.OpenComponent<MudSelectItem<string>>(0);
                selectBuilder.AddComponentParameter(1, "Value", "Role");
                selectBuilder.AddComponentParameter(2, "ChildContent", (RenderFragment)(itemBuilder => itemBuilder.AddContent(0, "Rol")));
                selectBuilder.CloseComponent();

                selectBuilder.OpenComponent<MudSelectItem<string>>(3);
                selectBuilder.AddComponentParameter(4, "Value", "User");
                selectBuilder.AddComponentParameter(5, "ChildContent", (RenderFragment)(itemBuilder => itemBuilder.AddContent(0, "Kullanıcı")));
                selectBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "flex-grow");
            builder.OpenComponent<MudTextField<string>>(37);
            builder.AddComponentParameter(38, "Variant", Variant.Outlined);
            builder.AddComponentParameter(39, "Margin", Margin.Dense);
            builder.AddComponentParameter(40, "Placeholder", "Rol Adı veya ID");
            builder.AddComponentParameter(41, "Class", "text-sm");
            builder.AddComponentParameter(42, "Value", newTargetId);
            builder.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<string>(this, value => newTargetId = value));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(44, "div");
            builder.OpenElement(45, "button");
            builder.AddAttribute(46, "class", "w-10 h-10 bg-primary/10 text-primary hover:bg-primary hover:text-on-primary rounded-lg flex items-center justify-center transition-colors");
            builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddPermission));
            builder.AddMarkupContent(48, "<span class=\"material-symbols-outlined text-[20px]\">add</span>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent(49, "<h4 class=\"text-xs font-bold text-on-surface-variant uppercase tracking-widest flex items-center gap-2 mt-6 border-t border-outline-variant/10 pt-4\"><span class=\"material-symbols-outlined text-[16px]\">admin_panel_settings</span> Mevcut Yetkiler</h4>");

            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "space-y-2 max-h-[200px] overflow-y-auto pr-1");
            // Every row reuses sequence numbers 52–65 with no @key. The diff therefore matches
            // rows by position, so removing one row updates the rows after it in place.
            foreach (var perm in Permissions)
            {
                builder.OpenElement(52, "div");
                builder.AddAttribute(53, "class", "flex items-center justify-between p-2.5 bg-surface-container rounded-lg border border-outline-variant/10 group");

                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", "flex items-center gap-3");
                builder.OpenElement(56, "span");
                builder.AddAttribute(57, "class", "px-2 py-1 bg-secondary/10 text-secondary border border-secondary/20 rounded text-[10px] font-bold uppercase tracking-wider");
                builder.AddContent(58, perm.AccessType.ToString());
                builder.CloseElement();
                builder.OpenElement(59, "span");
                builder.AddAttribute(60, "class", "text-xs font-medium text-on-surface");
                builder.AddContent(61, perm.TargetId);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(62, "button");
                builder.AddAttribute(63, "class", "w-7 h-7 flex items-center justify-center text-on-surface-variant hover:text-error hover:bg-error/10 rounded transition-colors opacity-0 group-hover:opacity-100");
                // Each iteration captures its own perm, so every close button removes the entry it
                // was rendered for.
                builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemovePermission(perm)));
                builder.AddMarkupContent(65, "<span class=\"material-symbols-outlined text-[16px]\">close</span>");
                builder.CloseElement();

                builder.CloseElement();
            }
            // Shown only for an empty list. The text says that only the creator can then see the
            // report.
            if (!Permissions.Any())
            {
                builder.AddMarkupContent(66, "<div class=\"p-4 text-center border border-dashed border-outline-variant/20 rounded-lg\"><span class=\"text-xs font-medium text-on-surface-variant\">Henüz yetki eklenmemiş. Sadece oluşturucu görebilir.</span></div>");
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        private void BuildDialogActions(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "px-6 pb-6 pt-2 flex items-center gap-3 w-full justify-end");

            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "class", "px-5 py-2.5 bg-surface-container-high text-on-surface rounded-xl text-xs font-bold hover:bg-surface-container-highest transition-all");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddContent(5, "İptal");
            builder.CloseElement();

            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "class", "px-5 py-2.5 bg-primary text-on-primary rounded-xl text-xs font-bold hover:bg-primary/90 transition-all shadow-md hover:shadow-lg");
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
            builder.AddContent(9, "Kaydet");
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// The two GETs run one after the other. A null report body counts as unpublished and a
        /// null list becomes empty. A non-success status makes GetFromJsonAsync throw, and nothing
        /// here catches it. The first render can happen before these awaits finish, so it shows the
        /// switch off and no rows.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Both URLs are relative and are resolved against the configuration of the named
            // "reporting" client.
            var client = ClientFactory.CreateClient("reporting");
            IsChecked = (await client.GetFromJsonAsync<CustomReportDto>($"/api/customreports/{ReportId}"))?.IsPublished ?? false;
            Permissions = await client.GetFromJsonAsync<List<CustomReportPermissionDto>>($"/api/customreports/{ReportId}/permissions") ?? new();
        }

        /// <summary>
        /// Empty or whitespace-only input is ignored. Duplicates are not checked, so the same
        /// target can be added twice. Example: with "User" selected and "42" typed, this adds a row
        /// with AccessType User and TargetId "42", gives it a new client-side Guid and clears the
        /// text field.
        /// </summary>
        private void AddPermission()
        {
            if (string.IsNullOrWhiteSpace(newTargetId))
                return;

            Permissions.Add(new CustomReportPermissionDto
            {
                Id = Guid.NewGuid(),
                CustomReportId = ReportId,
                AccessType = newAccessType == "Role" ? ReportAccessType.Role : ReportAccessType.User,
                TargetId = newTargetId
            });
            
            // Clearing the bound field empties the text box on the next render, ready for the next
            // entry.
            newTargetId = ""; // Reset input
        }

        private void RemovePermission(CustomReportPermissionDto perm)
        {
            // Removes the first entry that List.Remove considers equal to perm. Perm is the object
            // rendered for that row.
            Permissions.Remove(perm);
        }
        
        /// <summary>
        /// Sends the whole list in a single PUT, with the flag in the query string: IsChecked true
        /// becomes "?isPublished=True" through bool formatting. On failure, a snackbar shows the
        /// localized save-error text followed by the response body, and the dialog stays open so
        /// the user can try again. On success, the dialog closes with Ok(true).
        /// </summary>
        private async Task Submit()
        {
            var response = await ClientFactory.CreateClient("reporting").PutAsJsonAsync($"/api/customreports/{ReportId}/permissions?isPublished={IsChecked}", Permissions);
            if (!response.IsSuccessStatusCode)
            {
                Snackbar.Add($"{Loc["AppRepDes_SaveErr"]} {await response.Content.ReadAsStringAsync()}", Severity.Error);
                return;
            }
            MudDialog.Close(DialogResult.Ok(true));
        }

        /// <summary>
        /// Closes as cancelled, and the local changes to Permissions and IsChecked are dropped
        /// without being sent.
        /// </summary>
        private void Cancel() => MudDialog.Cancel();
    }
}
