/*
 * Shows a dialog for granting view access to one application, per role and per user, and sends all
 * of the choices in a single request. On initialization it fetches roles, users and the
 * application's current permission entries through the "identity" HTTP client, and shows a spinner
 * until those loads end. The render tree is built by hand. It shows two tabs of tables whose
 * checkboxes read and edit the in-memory Permissions list, and nothing goes to the server while
 * boxes are toggled. Save posts that list and closes the dialog with an Ok result on success.
 * Close and the title's close button cancel without posting.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;
using FendaVio.Shared.Resources;
using System.Net.Http.Json;
using System.Net.Http;


namespace FendaVio.UI.Dialogs
{
    [Authorize]
    public class ApplicationPermissionsDialog : ComponentBase
    {
        /// <summary>
        /// Material icon names shown on the two tab headers.
        /// </summary>
        private const string RolesIcon = Icons.Material.Filled.Group;
        private const string UsersIcon = Icons.Material.Filled.Person;
        /// <summary>
        /// Tailwind-style class strings shared by the roles and users tables, so both tables look
        /// the same.
        /// </summary>
        private const string HeaderRowClass = "bg-surface-container dark:bg-[#121212] border-b border-outline-variant/10 text-[10px] uppercase tracking-wider font-bold text-on-surface-variant/70";
        private const string TableClass = "w-full text-left border-collapse text-xs text-on-surface-variant";
        private const string BodyRowClass = "hover:bg-surface-container-low dark:hover:bg-[#1e1e1e] transition-colors";

        /// <summary>
        /// Supplied by MudBlazor when the component is opened as a dialog. Cancel and Save use it
        /// to close the dialog, so both need it to be present.
        /// </summary>
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }
        [Inject] private ISnackbar Snackbar { get; set; }
        [Inject] private IStringLocalizer<SharedResource> Loc { get; set; }
        [Inject] private IHttpClientFactory ClientFactory { get; set; }

        /// <summary>
        /// Inserted into every permissions URL, and stamped on each new permission entry added by
        /// the update methods.
        /// </summary>
        [Parameter] public Guid ApplicationId { get; set; }
        [Parameter] public string ApplicationName { get; set; } = "";

        /// <summary>
        /// Working copy of the application's permission entries. The checkboxes edit it in place,
        /// and Save posts it as it stands.
        /// </summary>
        private List<ApplicationPermission> Permissions = new();
        private List<RoleDto> Roles = new();
        private List<UserDto> Users = new();
        /// <summary>
        /// Starts true, so the first render shows the spinner and the disabled Save button before
        /// OnInitializedAsync has any data.
        /// </summary>
        private bool isLoading = true;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are hard-coded constants across all the Build methods. Each must
            // stay unique and unchanged for its source position so Blazor's diff can match frames
            // between renders; gaps in the numbering are harmless.
            builder.OpenComponent<global::MudBlazor.MudDialog>(0);
            builder.AddComponentParameter(1, "Class", "rounded-3xl overflow-hidden border border-outline-variant/10 shadow-2xl bg-surface-container-low dark:bg-[#121212]");
            builder.AddAttribute(2, "TitleContent", (RenderFragment)BuildTitle);
            builder.AddAttribute(19, "DialogContent", (RenderFragment)BuildContent);
            builder.AddAttribute(119, "DialogActions", (RenderFragment)BuildActions);
            builder.CloseComponent();
        }

        private void BuildTitle(RenderTreeBuilder builder)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "px-6 py-5 border-b border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a] flex items-center justify-between");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "flex items-center gap-2.5");
            builder.AddMarkupContent(7, "<span class=\"material-symbols-outlined text-primary text-[20px]\">security</span>");
            builder.OpenElement(8, "h2");
            builder.AddAttribute(9, "class", "font-headline text-sm font-bold text-on-surface uppercase tracking-wider");
            // The title reads as the localized prefix, one space, then ApplicationName.
            builder.AddContent(10, Loc["AppPerms_Title"].Value);
            builder.AddContent(11, " ");
            builder.AddContent(12, ApplicationName);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "type", "button");
            // Creating the callback with this as receiver makes the component re-render after the
            // handler runs.
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddAttribute(17, "class", "w-8 h-8 rounded-full hover:bg-surface-container-high dark:hover:bg-[#2c2c2c] flex items-center justify-center transition-all text-on-surface-variant hover:scale-105 active:scale-95");
            builder.AddMarkupContent(18, "<span class=\"material-symbols-outlined text-[18px]\">close</span>");
            builder.CloseElement();

            builder.CloseElement();
        }

        private void BuildContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "p-6 space-y-4");

            // Switches between the spinner and the tabs. LoadData's finally block is what flips
            // this flag, so the tabs appear even after a failed load.
            if (isLoading)
            {
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "flex flex-col justify-center items-center py-20 gap-4");
                builder.AddMarkupContent(24, "<div class=\"w-10 h-10 border-4 border-primary border-t-transparent rounded-full animate-spin\"></div>");
                builder.OpenElement(25, "span");
                builder.AddAttribute(26, "class", "text-xs font-bold uppercase tracking-wider text-on-surface-variant/70");
                builder.AddContent(27, Loc["AppPerms_Loading"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(28, "p");
                builder.AddAttribute(29, "class", "text-xs font-semibold text-on-surface-variant mb-2");
                builder.AddContent(30, Loc["AppPerms_Desc"].Value);
                builder.CloseElement();

                // The tabs are built only once loading is over, so the tables never render from
                // half-filled lists during the fetch.
                builder.OpenComponent<MudTabs>(31);
                builder.AddComponentParameter(32, "Elevation", 0);
                builder.AddComponentParameter(33, "Rounded", true);
                builder.AddComponentParameter(34, "ApplyEffectsToContainer", true);
                builder.AddComponentParameter(35, "TabPanelsClass", "pt-4");
                builder.AddComponentParameter(36, "Class", "bg-transparent text-on-surface");
                builder.AddAttribute(37, "ChildContent", (RenderFragment)BuildTabs);
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        private void BuildTabs(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudTabPanel>(38);
            builder.AddComponentParameter(39, "Text", Loc["AppPerms_TabRoles"].Value);
            builder.AddComponentParameter(40, "Icon", RolesIcon);
            builder.AddAttribute(41, "ChildContent", (RenderFragment)BuildRolesTable);
            builder.CloseComponent();

            builder.OpenComponent<MudTabPanel>(75);
            builder.AddComponentParameter(76, "Text", Loc["AppPerms_TabUsers"].Value);
            builder.AddComponentParameter(77, "Icon", UsersIcon);
            builder.AddAttribute(78, "ChildContent", (RenderFragment)BuildUsersTable);
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds one row per entry in Roles, with a checkbox bound to whether Permissions holds a
        /// viewable entry for that role.
        /// </summary>
        private void BuildRolesTable(RenderTreeBuilder builder)
        {
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "overflow-x-auto rounded-2xl border border-outline-variant/10 shadow-sm bg-surface-container-lowest dark:bg-[#1a1a1a]");
            builder.OpenElement(44, "table");
            builder.AddAttribute(45, "class", TableClass);

            builder.OpenElement(46, "thead");
            builder.AddAttribute(47, "class", HeaderRowClass);
            builder.OpenElement(48, "tr");
            builder.OpenElement(49, "th");
            builder.AddAttribute(50, "class", "px-5 py-3.5");
            builder.AddContent(51, Loc["AppPerms_ColRoleName"].Value);
            builder.CloseElement();
            builder.OpenElement(53, "th");
            builder.AddAttribute(54, "class", "px-5 py-3.5 text-right");
            builder.AddContent(55, Loc["AppPerms_ColViewPerm"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(57, "tbody");
            builder.AddAttribute(58, "class", "divide-y divide-outline-variant/5");
            // C# gives each foreach iteration its own role variable, so each row's lambda below
            // updates its own role.
            foreach (var role in Roles)
            {
                builder.OpenElement(59, "tr");
                builder.AddAttribute(60, "class", BodyRowClass);
                builder.OpenElement(61, "td");
                builder.AddAttribute(62, "class", "px-5 py-3 font-semibold text-on-surface");
                builder.AddContent(63, role.Name);
                builder.CloseElement();
                builder.OpenElement(65, "td");
                builder.AddAttribute(66, "class", "px-5 py-3 text-right");
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "inline-block");
                builder.OpenComponent<MudCheckBox<bool>>(69);
                // The value passed here and stored as RoleId is role.Name, not a separate id.
                builder.AddComponentParameter(70, "Value", HasRolePermission(role.Name));
                // A toggle only edits Permissions. The receiver then re-renders this component, so
                // Value is recomputed from the edited list on the next pass.
                builder.AddComponentParameter(71, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => UpdateRolePermission(role.Name, v)));
                builder.AddComponentParameter(72, "Color", Color.Primary);
                builder.AddComponentParameter(73, "Dense", true);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        private void BuildUsersTable(RenderTreeBuilder builder)
        {
            builder.OpenElement(79, "div");
            // Unlike the roles table, this one is capped at 40% of the viewport height and scrolls
            // vertically.
            builder.AddAttribute(80, "class", "overflow-x-auto rounded-2xl border border-outline-variant/10 shadow-sm bg-surface-container-lowest dark:bg-[#1a1a1a] max-h-[40vh] overflow-y-auto");
            builder.OpenElement(81, "table");
            builder.AddAttribute(82, "class", TableClass);

            builder.OpenElement(83, "thead");
            builder.AddAttribute(84, "class", HeaderRowClass);
            builder.OpenElement(85, "tr");
            builder.OpenElement(86, "th");
            builder.AddAttribute(87, "class", "px-5 py-3.5");
            builder.AddContent(88, Loc["AppPerms_ColName"].Value);
            builder.CloseElement();
            builder.OpenElement(90, "th");
            builder.AddAttribute(91, "class", "px-5 py-3.5");
            builder.AddContent(92, Loc["AppPerms_ColEmail"].Value);
            builder.CloseElement();
            builder.OpenElement(94, "th");
            builder.AddAttribute(95, "class", "px-5 py-3.5 text-right");
            builder.AddContent(96, Loc["AppPerms_ColViewPerm"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(98, "tbody");
            builder.AddAttribute(99, "class", "divide-y divide-outline-variant/5");
            foreach (var user in Users)
            {
                builder.OpenElement(100, "tr");
                builder.AddAttribute(101, "class", BodyRowClass);
                builder.OpenElement(102, "td");
                builder.AddAttribute(103, "class", "px-5 py-3 font-semibold text-on-surface");
                // The first and last names are joined with one space, so a missing part leaves a
                // leading or trailing space.
                builder.AddContent(104, user.FirstName + " " + user.LastName);
                builder.CloseElement();
                builder.OpenElement(106, "td");
                builder.AddAttribute(107, "class", "px-5 py-3 text-on-surface-variant/80");
                builder.AddContent(108, user.Email);
                builder.CloseElement();
                builder.OpenElement(110, "td");
                builder.AddAttribute(111, "class", "px-5 py-3 text-right");
                builder.OpenElement(112, "div");
                builder.AddAttribute(113, "class", "inline-block");
                builder.OpenComponent<MudCheckBox<bool>>(114);
                // Users are matched by Id, unlike roles above.
                builder.AddComponentParameter(115, "Value", HasUserPermission(user.Id));
                builder.AddComponentParameter(116, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => UpdateUserPermission(user.Id, v)));
                builder.AddComponentParameter(117, "Color", Color.Primary);
                builder.AddComponentParameter(118, "Dense", true);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        private void BuildActions(RenderTreeBuilder builder)
        {
            builder.OpenElement(120, "div");
            builder.AddAttribute(121, "class", "w-full px-6 py-4.5 border-t border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a] flex justify-end gap-3.5 items-center");

            builder.OpenElement(122, "button");
            builder.AddAttribute(123, "type", "button");
            builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddAttribute(125, "class", "px-5 py-2.5 rounded-xl border border-outline-variant/10 text-on-surface-variant hover:text-on-surface hover:bg-surface-container-high dark:hover:bg-[#2c2c2c] text-xs font-bold transition-all duration-300 hover:scale-[1.02] active:scale-95");
            builder.AddContent(126, Loc["AppPerms_BtnClose"].Value);
            builder.CloseElement();

            builder.OpenElement(128, "button");
            builder.AddAttribute(129, "type", "button");
            builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            // Blazor leaves out a boolean attribute when its value is false, so the button is
            // disabled only while isLoading is true.
            builder.AddAttribute(131, "disabled", isLoading);
            builder.AddAttribute(132, "class", "px-6 py-2.5 bg-primary text-on-primary hover:brightness-110 active:scale-95 rounded-xl text-xs font-bold shadow-md hover:shadow-lg transition-all duration-300 flex items-center gap-2 hover:scale-[1.02]");
            builder.AddMarkupContent(133, "<span class=\"material-symbols-outlined text-[16px]\">save</span>");
            builder.OpenElement(134, "span");
            builder.AddContent(135, Loc["AppPerms_BtnSave"].Value);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Blazor renders once at the first await, which shows the spinner, and renders again when
        /// the task completes, which shows the data.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadData();
        }

        /// <summary>
        /// The three requests run one after another. If one fails, the lists already assigned keep
        /// their new contents and the later ones keep their earlier values (empty on the first
        /// load), so the tables can show partial data.
        /// </summary>
        private async Task LoadData()
        {
            try
            {
                isLoading = true;
                var client = ClientFactory.CreateClient("identity");

                // Loading roles
                Roles = await client.GetFromJsonAsync<List<RoleDto>>("/api/roles") ?? new();
                // GetFromJsonAsync throws on a non-success status. A JSON null body becomes an
                // empty list through the ?? fallback.
                Users = await client.GetFromJsonAsync<List<UserDto>>("/api/users") ?? new();
                // The Guid is formatted in its default hyphenated form inside the route.
                Permissions = await client.GetFromJsonAsync<List<ApplicationPermission>>($"/api/applications/{ApplicationId}/permissions") ?? new();
            }
            catch (Exception ex)
            {
                // The exception message is appended straight after the localized text, with no
                // separator added here.
                Snackbar.Add(Loc["AppPerms_ErrorLoad"].ToString() + ex.Message, Severity.Error);
            }
            finally
            {
                // Runs on success and failure alike, so the dialog never stays stuck on the
                // spinner.
                isLoading = false;
            }
        }

        /// <summary>
        /// An entry for the role that has CanView false counts as unchecked.
        /// </summary>
        private bool HasRolePermission(string roleId)
        {
            return Permissions.Any(p => p.RoleId == roleId && p.CanView);
        }

        /// <summary>
        /// Handles a role checkbox toggle against the first entry whose RoleId matches. Checking
        /// adds a new viewable entry or sets CanView on the existing one. Unchecking removes the
        /// entry outright rather than setting CanView to false, so it is absent from the list that
        /// Save posts.
        /// </summary>
        private void UpdateRolePermission(string roleId, bool isChecked)
        {
            var existing = Permissions.FirstOrDefault(p => p.RoleId == roleId);
            if (isChecked)
            {
                // Example: no entry for role "R" plus a check adds {ApplicationId, RoleId "R",
                // CanView true}. An existing entry with CanView false is flipped to true instead,
                // which avoids a duplicate.
                if (existing == null)
                {
                    Permissions.Add(new ApplicationPermission
                    {
                        ApplicationId = ApplicationId,
                        RoleId = roleId,
                        CanView = true
                    });
                }
                else
                {
                    existing.CanView = true;
                }
            }
            else
            {
                // Only the first matching entry is removed. Any further entries with the same
                // RoleId stay in the list, and HasRolePermission can still see them.
                if (existing != null)
                {
                    Permissions.Remove(existing);
                }
            }
        }

        /// <summary>
        /// Same rule as HasRolePermission, keyed on UserId: a match only counts when CanView is
        /// true.
        /// </summary>
        private bool HasUserPermission(string userId)
        {
            return Permissions.Any(p => p.UserId == userId && p.CanView);
        }

        /// <summary>
        /// Mirrors UpdateRolePermission for users, keyed on UserId, with the same add, flip and
        /// remove-first-match behaviour.
        /// </summary>
        private void UpdateUserPermission(string userId, bool isChecked)
        {
            var existing = Permissions.FirstOrDefault(p => p.UserId == userId);
            if (isChecked)
            {
                if (existing == null)
                {
                    Permissions.Add(new ApplicationPermission
                    {
                        ApplicationId = ApplicationId,
                        UserId = userId,
                        CanView = true
                    });
                }
                else
                {
                    existing.CanView = true;
                }
            }
            else
            {
                if (existing != null)
                {
                    Permissions.Remove(existing);
                }
            }
        }

        /// <summary>
        /// Closes the dialog as cancelled. Edits made to Permissions are dropped and not posted.
        /// </summary>
        private void Cancel() => MudDialog.Cancel();

        /// <summary>
        /// Posts the whole Permissions list in one request. That includes entries loaded with
        /// CanView false that were never toggled, and leaves out entries removed by unchecking.
        /// </summary>
        private async Task Save()
        {
            try
            {
                var client = ClientFactory.CreateClient("identity");
                var response = await client.PostAsJsonAsync($"/api/applications/{ApplicationId}/permissions", Permissions);

                // A non-success status does not throw here, unlike GetFromJsonAsync, so it is
                // checked explicitly.
                if (response.IsSuccessStatusCode)
                {
                    Snackbar.Add(Loc["AppPerms_SuccessSave"].ToString(), Severity.Success);
                    // Returns true to whoever opened the dialog. The dialog closes only on this
                    // path.
                    MudDialog.Close(DialogResult.Ok(true));
                }
                else
                {
                    // On a rejected save the dialog stays open and the edited list is kept, so the
                    // user can retry Save.
                    Snackbar.Add(Loc["AppPerms_ErrorSave"].ToString(), Severity.Error);
                }
            }
            catch (Exception ex)
            {
                // Covers network and serialization failures. As in LoadData, the exception message
                // is appended directly to the localized text.
                Snackbar.Add(Loc["AppPerms_Error"].ToString() + ex.Message, Severity.Error);
            }
        }
    }
}
