/*
 * Blazor page that manages roles through the named "identity" HttpClient. On start it loads the
 * role list, the permission catalogue and all users; the user then picks a role and, depending on
 * the active tab, edits either its permission set or its member list. OnRoleSelected loads only
 * the active tab's data, and OnTabChanged reloads on every switch. Permission edits stay in a
 * local set until SavePermissions posts the whole set, while member additions and removals are
 * sent at once and then reload the member list. Results appear as localized snackbar messages,
 * though some load failures are only written to the console.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using System.Net.Http.Json;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Resources;
using FendaVio.Shared.Models;
using MudBlazor;

namespace FendaVio.UI.Pages.Users;

[Authorize]
    [Route("/roles")]
    public partial class Roles : ComponentBase
    {
        [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        [Inject] private IDialogService DialogService { get; set; } = default!;
        
        [Inject] private IHttpClientFactory ClientFactory { get; set; } = default!;

        /// <summary>
        /// Stays null until the first successful load; a failed reload leaves the previous list in
        /// place.
        /// </summary>
        private List<RoleDto>? RoleList;
        private RoleDto? SelectedRole;
        /// <summary>
        /// Holds "permissions" or "users", which match tab indexes 0 and 1 in OnTabChanged;
        /// OnRoleSelected reads it to choose what to load.
        /// </summary>
        private string ActiveTab = "permissions";
        private bool IsLoadingPermissions = false;
        
        private List<string> AllPermissions = new();
        /// <summary>
        /// Checked permissions of SelectedRole; being a set, checking the same permission twice
        /// still stores it once, and its contents are exactly what SavePermissions posts.
        /// </summary>
        private HashSet<string> SelectedRolePermissions = new();
        
        private List<UserDto>? AllUsers;
        /// <summary>
        /// Null means not yet loaded, loading or failed; SearchUsers then excludes nobody.
        /// </summary>
        private List<UserDto>? UsersInRole;
        private bool UsersInRoleLoading = false;
        private UserDto? UserToAdd;

        /// <summary>
        /// Loads run one after another, and each catches its own exceptions, so a failure in one
        /// does not stop the next.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadRoles();
            await LoadAllPermissions();
            await LoadAllUsers();
        }

        private async Task LoadRoles()
        {
            try
            {
                var identityClient = ClientFactory.CreateClient("identity");
                RoleList = await identityClient.GetFromJsonAsync<List<RoleDto>>("/api/roles");
            }
            catch (Exception ex)
            {
                // The localized text is a format string whose {0} receives the exception message.
                Snackbar.Add(string.Format(Loc["Roles_LoadError"].ToString(), ex.Message), Severity.Error);
            }
        }
        
        private async Task LoadAllPermissions()
        {
            try
            {
                var identityClient = ClientFactory.CreateClient("identity");
                var perms = await identityClient.GetFromJsonAsync<List<string>>("/api/permissions/all");
                // A null body leaves AllPermissions at its previous value, which is the empty list
                // on first load.
                if (perms != null)
                {
                    AllPermissions = perms;
                }
            }
            catch (Exception)
            {
                // If the request fails, the permission list comes from
                // Permissions.GetAllPermissions instead of the server.
                AllPermissions = Permissions.GetAllPermissions();
            }
        }

        private async Task LoadAllUsers()
        {
            try
            {
                var identityClient = ClientFactory.CreateClient("identity");
                AllUsers = await identityClient.GetFromJsonAsync<List<UserDto>>("/api/users");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Only one of the two loads runs, since ActiveTab holds a single value at a time.
        /// </summary>
        private async Task OnRoleSelected(RoleDto role)
        {
            SelectedRole = role;
            if (ActiveTab == "permissions")
            {
                await LoadSelectedRolePermissions();
            }
            if (ActiveTab == "users")
            {
                await LoadUsersInRole();
            }
        }
        
        /// <summary>
        /// An index other than 0 or 1 changes nothing; both loaders return at once when no role is
        /// selected.
        /// </summary>
        private async Task OnTabChanged(int index)
        {
            if (index == 0)
            {
                ActiveTab = "permissions";
                await LoadSelectedRolePermissions();
            }
            else if (index == 1)
            {
                ActiveTab = "users";
                await LoadUsersInRole();
            }
        }

        private async Task LoadSelectedRolePermissions()
        {
            if (SelectedRole == null) return;
            IsLoadingPermissions = true;
            // Cleared before the request so the checkboxes never show the previous role's
            // permissions while the new ones load.
            SelectedRolePermissions.Clear();
            try
            {
                var identityClient = ClientFactory.CreateClient("identity");
                var perms = await identityClient.GetFromJsonAsync<List<string>>($"/api/permissions/{SelectedRole.Name}");
                if (perms != null)
                {
                    foreach (var p in perms) SelectedRolePermissions.Add(p);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // An empty set saved over the role would wipe its permissions: the role is let go.
                SelectedRole = null;
                Snackbar.Add(string.Format(Loc["Common_DataLoadError"].ToString(), ex.Message), Severity.Error);
            }
            finally
            {
                IsLoadingPermissions = false;
            }
        }
        
        private async Task LoadUsersInRole()
        {
            if (SelectedRole == null) return;
            UsersInRoleLoading = true;
            // Reset to null first; if the request throws it stays null, so SearchUsers offers
            // every user.
            UsersInRole = null;
            try
            {
                var identityClient = ClientFactory.CreateClient("identity");
                UsersInRole = await identityClient.GetFromJsonAsync<List<UserDto>>($"/api/roles/{SelectedRole.Name}/users");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            finally
            {
                UsersInRoleLoading = false;
            }
        }

        /// <summary>
        /// Changes only the local set; nothing reaches the server until SavePermissions runs.
        /// </summary>
        private void TogglePermission(string permission, bool isChecked)
        {
            if (isChecked) SelectedRolePermissions.Add(permission);
            else SelectedRolePermissions.Remove(permission);
        }

        private async Task SavePermissions()
        {
            if (SelectedRole == null) return;
            try
            {
                var identityClient = ClientFactory.CreateClient("identity");
                // Sends the complete set as a JSON array of strings, not just the permissions that
                // were toggled.
                var response = await identityClient.PostAsJsonAsync($"/api/permissions/{SelectedRole.Name}", SelectedRolePermissions.ToList());
                if (response.IsSuccessStatusCode)
                {
                    Snackbar.Add(Loc["Roles_PermissionsUpdated"].ToString(), Severity.Success);
                }
                else
                {
                    Snackbar.Add(Loc["Roles_PermissionsUpdateError"].ToString(), Severity.Error);
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add(string.Format(Loc["Common_UnexpectedError"].ToString(), ex.Message), Severity.Error);
            }
        }
        
        private async Task<IEnumerable<UserDto>> SearchUsers(string value, CancellationToken token)
        {
            if (AllUsers == null) return new List<UserDto>();
            // Users already in the role are matched by Id; the query is lazy and runs when the
            // caller enumerates it.
            var availableUsers = AllUsers.Where(u => UsersInRole == null || !UsersInRole.Any(r => r.Id == u.Id));
            if (string.IsNullOrEmpty(value)) return availableUsers;
            return availableUsers.Where(x => x.Email.Contains(value, StringComparison.InvariantCultureIgnoreCase) || x.UserName.Contains(value, StringComparison.InvariantCultureIgnoreCase));
        }

        private async Task AddUserToRole()
        {
            if (SelectedRole == null || UserToAdd == null) return;
            try
            {
                var identityClient = ClientFactory.CreateClient("identity");
                // The body carries only the email; on success the selection is cleared and the
                // member list is reloaded before the message is shown.
                var response = await identityClient.PostAsJsonAsync($"/api/roles/{SelectedRole.Name}/users", new { Email = UserToAdd.Email });
                if (response.IsSuccessStatusCode)
                {
                    UserToAdd = null;
                    await LoadUsersInRole();
                    Snackbar.Add(Loc["Roles_UserAdded"].ToString(), Severity.Success);
                }
                else
                {
                    Snackbar.Add(Loc["Roles_UserAddError"].ToString(), Severity.Error);
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add(string.Format(Loc["Common_UnexpectedError"].ToString(), ex.Message), Severity.Error);
            }
        }
        
        private async Task RemoveUserFromRole(UserDto user)
        {
            var confirm = await DialogService.ShowMessageBoxAsync(Loc["Roles_RemoveUserTitle"].ToString(), string.Format(Loc["Roles_RemoveUserConfirm"].ToString(), user.Email), Loc["Btn_Remove"].ToString(), cancelText: Loc["Btn_Cancel"].ToString());
            // The message box returns a nullable bool, and only an explicit true goes on to the
            // delete.
            if (confirm == true)
            {
                try
                {
                    var identityClient = ClientFactory.CreateClient("identity");
                    // Relies on a role being selected, since members are only listed for
                    // SelectedRole; the user is identified by email in the path.
                    var response = await identityClient.DeleteAsync($"/api/roles/{SelectedRole!.Name}/users/{user.Email}");
                    if (response.IsSuccessStatusCode)
                    {
                        await LoadUsersInRole();
                        Snackbar.Add(Loc["Roles_UserRemoved"].ToString(), Severity.Success);
                    }
                    else
                    {
                        Snackbar.Add(Loc["Roles_UserRemoveError"].ToString(), Severity.Error);
                    }
                }
                catch (Exception ex)
                {
                    Snackbar.Add(string.Format(Loc["Common_UnexpectedError"].ToString(), ex.Message), Severity.Error);
                }
            }
        }

        private async Task OpenAddRoleDialog()
        {
            var options = new DialogOptions { CloseOnEscapeKey = true, MaxWidth = MaxWidth.Small, FullWidth = true };
            var dialog = await DialogService.ShowAsync<FendaVio.UI.Dialogs.AddRoleDialog>(Loc["Roles_AddRoleTitle"].ToString(), options);
            var result = await dialog.Result;
            if (result != null && !result.Canceled)
            {
                // Only a string result creates a role; other result data is ignored.
                if (result.Data is string roleName) await CreateRole(roleName);
            }
        }

        private async Task CreateRole(string roleName)
        {
            try
            {
                var identityClient = ClientFactory.CreateClient("identity");
                var response = await identityClient.PostAsJsonAsync("/api/roles", new { Name = roleName });
                if (response.IsSuccessStatusCode)
                {
                    // The whole role list is reloaded so the new role shows up without a page
                    // refresh.
                    await LoadRoles();
                    Snackbar.Add(Loc["Roles_CreateSuccess"].ToString(), Severity.Success);
                }
                else
                {
                    Snackbar.Add(Loc["Roles_CreateError"].ToString(), Severity.Error);
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add(string.Format(Loc["Common_UnexpectedError"].ToString(), ex.Message), Severity.Error);
            }
        }
    }
