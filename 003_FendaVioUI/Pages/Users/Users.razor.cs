/*
 * Renders a user-management page at /users that requires authorization. It builds its render tree
 * by hand: a header with a create button, then either a loading spinner or a card holding a
 * searchable, sortable, paged MudTable of users. On initialization it fetches users and
 * organization definitions through the "identity" HTTP client into UserList and Definitions, with
 * Loading set around the calls. Each row's buttons show a confirmation box and call a delete or
 * toggle endpoint, then update UserList in place on success. The create and edit dialogs instead
 * get LoadData as their OnSaved callback, so a save refetches everything. The search box writes
 * searchString, which FilterFunc reads whenever the table filters.
 */
using System.Net.Http.Json;
using static System.StringComparison;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Resources;
using FendaVio.UI.Dialogs;

namespace FendaVio.UI.Pages.Users;

[Authorize]
[Route("/users")]
public class Users : ComponentBase
{
    private const string HeaderCellClass = "font-bold uppercase tracking-wider text-[10px] text-on-surface-variant/70 border-b border-outline-variant/10 px-6 py-4.5";
    private const string CellClass = "px-6 py-4 border-b border-outline-variant/5";
    private const string IconButtonClass = "w-7 h-7 rounded-xl hover:bg-surface-container-highest dark:hover:bg-[#2c2c2c] flex items-center justify-center transition-all";
    /// <summary>
    /// Ends in a space because a color class set is appended straight after it.
    /// </summary>
    private const string BadgeClass = "inline-flex items-center px-2.5 py-0.5 rounded-full text-[9px] font-bold uppercase tracking-wider border ";

    /// <summary>
    /// The same list instance is bound to the table and handed to both dialogs as AllUsers.
    /// DeleteUser and ToggleUserStatus change it and its items directly instead of refetching.
    /// </summary>
    private List<UserDto> UserList = new();
    /// <summary>
    /// Fetched together with users and only passed on to the dialogs; nothing on this page renders
    /// it.
    /// </summary>
    private List<OrganizationDefinitionDto> Definitions = new();
    /// <summary>
    /// Starts true so the first render, which happens before OnInitializedAsync completes, shows
    /// the spinner instead of an empty table.
    /// </summary>
    private bool Loading = true;
    /// <summary>
    /// Two-way bound to the search input; null, empty or whitespace means no filtering.
    /// </summary>
    private string searchString = "";

    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private IHttpClientFactory ClientFactory { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, Loc["Page_Users_Title"].Value)));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "space-y-8 pb-20");

        // A region gives the helper its own sequence-number space, so helpers can number from zero
        // without clashing with the numbers used here.
        builder.OpenRegion(4);
        RenderPageHeader(builder);
        builder.CloseRegion();

        // While Loading is true the card and its MudTable are left out of the tree entirely, so
        // each load removes the table and adds it back.
        if (Loading)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "flex flex-col justify-center items-center py-40 gap-4");
            builder.AddMarkupContent(7, "<div class=\"w-12 h-12 border-4 border-primary border-t-transparent rounded-full animate-spin\"></div>");
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "text-xs font-bold uppercase tracking-widest text-on-surface-variant/70 animate-pulse");
            builder.AddContent(10, Loc["Users_Loading"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenRegion(11);
            RenderUserCard(builder);
            builder.CloseRegion();
        }

        builder.CloseElement();
    }

    private void RenderPageHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col md:flex-row md:items-center justify-between gap-5 border-b border-outline-variant/10 pb-6");

        builder.OpenElement(2, "div");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "flex items-center gap-3 mb-1");
        builder.AddMarkupContent(5, "<div class=\"w-8 h-8 rounded-lg bg-primary/10 flex items-center justify-center text-primary\"><span class=\"material-symbols-outlined text-[18px]\">manage_accounts</span></div>");
        builder.OpenElement(6, "h1");
        builder.AddAttribute(7, "class", "font-headline text-3xl font-bold text-on-surface tracking-tight truncate max-w-2xl");
        builder.AddContent(8, Loc["Page_Users_Title"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(9, "p");
        builder.AddAttribute(10, "class", "text-sm text-on-surface-variant mt-2 font-medium ml-11");
        builder.AddContent(11, Loc["Page_Users_Subtitle"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "flex items-center gap-3 shrink-0 ml-11 md:ml-0");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "px-5 py-2.5 bg-primary text-on-primary hover:brightness-110 active:scale-95 rounded-xl text-xs font-bold shadow-md hover:shadow-lg transition-all duration-300 flex items-center gap-2 hover:scale-[1.02]");
        // Created with this as receiver, so the page re-renders once OpenCreateDialog's task
        // completes.
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateDialog));
        builder.AddMarkupContent(17, "<span class=\"material-symbols-outlined text-[18px]\">person_add</span>");
        builder.OpenElement(18, "span");
        builder.AddContent(19, Loc["Btn_NewUser"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderUserCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bg-surface-container-low dark:bg-[#1e1e1e] rounded-3xl border border-outline-variant/10 shadow-[0_12px_40px_rgba(0,0,0,0.03)] dark:shadow-[0_12px_40px_rgba(0,0,0,0.25)] overflow-hidden");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "px-6 py-5 border-b border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a] flex flex-col sm:flex-row justify-between items-start sm:items-center gap-4");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "flex items-center gap-2");
        builder.AddMarkupContent(6, "<span class=\"material-symbols-outlined text-primary text-[20px]\">group</span>");
        builder.OpenElement(7, "h3");
        builder.AddAttribute(8, "class", "font-headline text-sm font-bold text-on-surface uppercase tracking-wider");
        builder.AddContent(9, Loc["Users_ListTitle"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "relative w-full sm:w-64");
        builder.AddMarkupContent(12, "<span class=\"material-symbols-outlined absolute left-3.5 top-1/2 -translate-y-1/2 text-on-surface-variant/40 text-sm shrink-0\">search</span>");
        builder.OpenElement(13, "input");
        builder.AddAttribute(14, "class", "w-full bg-surface-container-lowest dark:bg-[#121212] text-on-surface border border-outline-variant/10 focus:ring-2 focus:ring-primary/20 pl-10 pr-4 py-2.5 text-xs transition-all rounded-xl placeholder:text-on-surface-variant/40");
        builder.AddAttribute(15, "placeholder", Loc["Users_SearchPlaceholder"].Value);
        builder.AddAttribute(16, "type", "text");
        // Hand-written form of binding on oninput. The value is formatted from searchString, each
        // keystroke writes back through the binder, and SetUpdatesAttributeName marks value as
        // changed by the browser so the renderer tracks it.
        builder.AddAttribute(17, "value", BindConverter.FormatValue(searchString));
        builder.AddAttribute(18, "oninput", EventCallback.Factory.CreateBinder(this, value => searchString = value, searchString));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenComponent<MudTable<UserDto>>(19);
        builder.AddComponentParameter(20, "Items", UserList);
        builder.AddComponentParameter(21, "Hover", true);
        builder.AddComponentParameter(22, "Dense", true);
        builder.AddComponentParameter(23, "Bordered", false);
        builder.AddComponentParameter(24, "Striped", true);
        // The table calls this per item when it renders. Each keystroke re-renders the page, so
        // the visible rows follow the search box as the user types.
        builder.AddComponentParameter(25, "Filter", new Func<UserDto, bool>(FilterFunc));
        builder.AddComponentParameter(26, "Elevation", 0);
        builder.AddComponentParameter(27, "Class", "bg-transparent text-on-surface");
        builder.AddComponentParameter(28, "HeaderContent", (RenderFragment)RenderTableHeader);
        // The conversion makes the table call RenderRow once per user, with that user as the
        // fragment's context.
        builder.AddComponentParameter(29, "RowTemplate", (RenderFragment<UserDto>)RenderRow);
        builder.AddComponentParameter(30, "PagerContent", (RenderFragment)RenderPager);
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderTableHeader(RenderTreeBuilder builder)
    {
        // The avatar column gets an empty header cell, which keeps eight header cells in step with
        // the eight cells RenderRow emits.
        AddHeaderCell(builder, 0, HeaderCellClass, null);
        AddHeaderCell(builder, 1, HeaderCellClass, SortLabel(SortFullName, "Common_FullName"));
        // Null emails and registration numbers sort as empty strings, so the sort key is never
        // null.
        AddHeaderCell(builder, 2, HeaderCellClass, SortLabel(x => x.Email ?? string.Empty, "Common_Email"));
        AddHeaderCell(builder, 3, HeaderCellClass, SortLabel(x => x.RegistrationNumber ?? string.Empty, "Common_RegistrationNumber"));
        AddHeaderCell(builder, 4, HeaderCellClass, LocalizedText("Common_Roles"));
        AddHeaderCell(builder, 5, HeaderCellClass, SortLabel(SortOrg, "Common_Organization"));
        // IsActive is boxed as a bool, so an ascending sort puts inactive users before active
        // ones.
        AddHeaderCell(builder, 6, HeaderCellClass, SortLabel(x => x.IsActive, "Common_Status"));
        AddHeaderCell(builder, 7, HeaderCellClass + " text-right", LocalizedText("Common_Actions"));
    }

    /// <summary>
    /// Wraps one MudTh in a region keyed by the column index. When content is null, the
    /// ChildContent parameter is not set at all.
    /// </summary>
    private static void AddHeaderCell(RenderTreeBuilder builder, int sequence, string cssClass, RenderFragment? content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTh>(0);
        builder.AddComponentParameter(1, "Class", cssClass);
        if (content != null)
        {
            builder.AddComponentParameter(2, "ChildContent", content);
        }
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The table uses the sortBy delegate as the key to order rows when this label is clicked; the
    /// text is looked up through Loc at render time.
    /// </summary>
    private RenderFragment SortLabel(Func<UserDto, object> sortBy, string labelKey) => builder =>
    {
        builder.OpenComponent<MudTableSortLabel<UserDto>>(0);
        builder.AddComponentParameter(1, "SortBy", sortBy);
        builder.AddComponentParameter(2, "ChildContent", LocalizedText(labelKey));
        builder.CloseComponent();
    };

    private RenderFragment LocalizedText(string key) => builder => builder.AddContent(0, Loc[key].Value);

    /// <summary>
    /// Emits a row's eight cells in header order. Every cell lambda closes over context, so the
    /// buttons in the last cell act on this row's own UserDto instance from UserList.
    /// </summary>
    private RenderFragment RenderRow(UserDto context) => builder =>
    {
        AddCell(builder, 0, CellClass, null, avatar =>
        {
            // A non-empty picture is inlined as a base64 data URI declared as JPEG. A null or
            // zero-length array falls back to the letter badge.
            if (context.ProfilePicture != null && context.ProfilePicture.Length != 0)
            {
                avatar.OpenElement(0, "div");
                avatar.AddAttribute(1, "class", "w-10 h-10 rounded-2xl overflow-hidden border border-outline-variant/20 shadow-sm transition-transform duration-300 hover:scale-105 shrink-0");
                avatar.OpenElement(2, "img");
                avatar.AddAttribute(3, "src", "data:image/jpeg;base64," + Convert.ToBase64String(context.ProfilePicture));
                avatar.AddAttribute(4, "class", "w-full h-full object-cover");
                avatar.AddAttribute(5, "alt", "Profile");
                avatar.CloseElement();
                avatar.CloseElement();
            }
            else
            {
                avatar.OpenElement(6, "div");
                avatar.AddAttribute(7, "class", "w-10 h-10 rounded-2xl bg-primary/10 text-primary border border-primary/20 flex items-center justify-center font-bold text-sm shadow-sm transition-transform duration-300 hover:scale-105 shrink-0");
                // Upper-cased first character of UserName; a null UserName yields null content and
                // an empty badge.
                avatar.AddContent(8, context.UserName?.Substring(0, 1).ToUpper());
                avatar.CloseElement();
            }
        });

        // The localized column name goes in as DataLabel, which MudTd can show beside the value
        // when the table stacks cells on narrow screens; the avatar cell passes none.
        AddCell(builder, 1, CellClass, Loc["Common_FullName"].Value, name =>
        {
            name.OpenElement(0, "div");
            name.AddAttribute(1, "class", "flex flex-col");
            name.OpenElement(2, "span");
            name.AddAttribute(3, "class", "text-sm font-bold text-on-surface");
            name.AddContent(4, context.FirstName);
            name.AddContent(5, " ");
            name.AddContent(6, context.LastName);
            name.CloseElement();
            name.OpenElement(7, "span");
            name.AddAttribute(8, "class", "text-[10px] font-medium text-on-surface-variant opacity-60");
            name.AddContent(9, context.UserName);
            name.CloseElement();
            name.CloseElement();
        });

        AddCell(builder, 2, CellClass + " text-xs text-on-surface-variant", Loc["Common_Email"].Value,
            email => email.AddContent(0, context.Email));

        AddCell(builder, 3, CellClass + " text-xs text-on-surface-variant", Loc["Common_RegistrationNumber"].Value,
            registration => registration.AddContent(0, context.RegistrationNumber));

        AddCell(builder, 4, CellClass, Loc["Common_Roles"].Value, roles =>
        {
            roles.OpenElement(0, "div");
            roles.AddAttribute(1, "class", "flex flex-wrap gap-1.5");
            if (context.Roles != null && context.Roles.Any())
            {
                foreach (var role in context.Roles)
                {
                    // Checks run in order and ignore case: "SuperAdmin" or "AdminManager" get the
                    // rose style, "ProjectManager" or "Approver" get amber, and anything else such
                    // as "User" gets the primary color.
                    var roleClass = role.Contains("Admin", OrdinalIgnoreCase)
                        ? "bg-rose-500/10 text-rose-500 border-rose-500/20"
                        : role.Contains("Manager", OrdinalIgnoreCase) || role.Contains("Approver", OrdinalIgnoreCase)
                            ? "bg-amber-500/10 text-amber-500 border-amber-500/20"
                            : "bg-primary/10 text-primary border-primary/20";

                    // Each badge reuses sequences 2 to 4 inside the loop, as repeated content from
                    // one call site requires.
                    roles.OpenElement(2, "span");
                    roles.AddAttribute(3, "class", BadgeClass + roleClass + " shadow-sm");
                    roles.AddContent(4, role);
                    roles.CloseElement();
                }
            }
            roles.CloseElement();
        });

        AddCell(builder, 5, CellClass, Loc["Common_Organization"].Value, org =>
        {
            org.OpenElement(0, "div");
            org.AddAttribute(1, "class", "flex flex-col");
            // Title and Department each render only when non-empty, so a user with neither shows
            // an empty column.
            if (!string.IsNullOrEmpty(context.Title))
            {
                org.OpenElement(2, "span");
                org.AddAttribute(3, "class", "text-xs font-bold text-on-surface");
                org.AddContent(4, context.Title);
                org.CloseElement();
            }
            if (!string.IsNullOrEmpty(context.Department))
            {
                org.OpenElement(5, "span");
                org.AddAttribute(6, "class", "text-[10px] font-medium text-on-surface-variant opacity-60");
                org.AddContent(7, context.Department);
                org.CloseElement();
            }
            org.CloseElement();
        });

        AddCell(builder, 6, CellClass, Loc["Common_Status"].Value, status =>
        {
            status.OpenElement(0, "span");
            status.AddAttribute(1, "class", BadgeClass + (context.IsActive ? "bg-success/10 text-success border-success/20" : "bg-error/10 text-error border-error/20") + " shadow-sm");
            status.AddContent(2, context.IsActive ? Loc["Common_Active"].Value : Loc["Common_Passive"].Value);
            status.CloseElement();
        });

        AddCell(builder, 7, CellClass + " text-right", Loc["Common_Actions"].Value, actions =>
        {
            actions.OpenElement(0, "div");
            actions.AddAttribute(1, "class", "flex items-center justify-end gap-1.5");

            actions.OpenElement(2, "button");
            actions.AddAttribute(3, "class", IconButtonClass + " text-primary hover:scale-105 active:scale-95");
            // The edit handler receives the row's object, but OpenEditDialog passes the dialog a
            // copy of it.
            actions.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditDialog(context)));
            actions.AddAttribute(5, "title", Loc["Btn_Edit"].Value);
            actions.AddMarkupContent(6, "<span class=\"material-symbols-outlined text-[16px]\">edit</span>");
            actions.CloseElement();

            // The account whose email equals this fixed literal gets only the edit button; its
            // toggle and delete buttons are not rendered.
            if (context.Email != "admin@company.example")
            {
                actions.OpenElement(7, "button");
                // Color and icon show the action a click will take: warning color and the block
                // icon for an active user, success color and the check icon for an inactive one.
                actions.AddAttribute(8, "class", IconButtonClass + " " + (context.IsActive ? "text-warning" : "text-success") + " hover:scale-105 active:scale-95");
                actions.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleUserStatus(context)));
                actions.AddAttribute(10, "title", context.IsActive ? Loc["Btn_Deactivate"].Value : Loc["Btn_Activate"].Value);
                actions.OpenElement(11, "span");
                actions.AddAttribute(12, "class", "material-symbols-outlined text-[16px]");
                actions.AddContent(13, context.IsActive ? "block" : "check_circle");
                actions.CloseElement();
                actions.CloseElement();

                actions.OpenElement(14, "button");
                actions.AddAttribute(15, "class", "w-7 h-7 rounded-xl hover:bg-error/10 flex items-center justify-center transition-all text-error hover:scale-105 active:scale-95");
                actions.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteUser(context)));
                actions.AddAttribute(17, "title", Loc["Btn_Delete"].Value);
                actions.AddMarkupContent(18, "<span class=\"material-symbols-outlined text-[16px]\">delete</span>");
                actions.CloseElement();
            }

            actions.CloseElement();
        });
    };

    /// <summary>
    /// Counterpart of AddHeaderCell for body cells. Sequence 3 is used for ChildContent whether or
    /// not DataLabel was added, so the sequence numbers stay stable.
    /// </summary>
    private static void AddCell(RenderTreeBuilder builder, int sequence, string cssClass, string? dataLabel, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "Class", cssClass);
        if (dataLabel != null)
        {
            builder.AddComponentParameter(2, "DataLabel", dataLabel);
        }
        builder.AddComponentParameter(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderPager(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "px-6 py-4 border-t border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a]");
        // The pager takes no parameters and works against the MudTable that contains it.
        builder.OpenComponent<MudTablePager>(2);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Awaited during initialization; ComponentBase renders once at the first await, with Loading
    /// true, and again after LoadData completes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadData();
    }

    private async Task LoadData()
    {
        Loading = true;
        try
        {
            // Every request on this page goes through this named client, so the relative paths
            // below resolve against whatever base address is registered for it.
            var client = ClientFactory.CreateClient("identity");
            
            // A null JSON body becomes an empty list, so UserList is never null.
            var users = await client.GetFromJsonAsync<List<UserDto>>("/api/users");
            UserList = users ?? new();

            // Runs only after the users call succeeds. If either call throws, one error snackbar
            // shows and earlier assignments stay, so UserList can be fresh while Definitions still
            // holds the previous list.
            var defs = await client.GetFromJsonAsync<List<OrganizationDefinitionDto>>("/api/definitions");
            Definitions = defs ?? new();
        }
        catch (Exception ex)
        {
            // The resource string is expected to hold a {0} placeholder, which receives the
            // exception message.
            Snackbar.Add(string.Format(Loc["Common_DataLoadError"].ToString(), ex.Message), Severity.Error);
        }
        finally
        {
            // Cleared even on failure, so the page never stays stuck on the spinner.
            Loading = false;
        }
    }

    /// <summary>
    /// Returns true if the search text appears anywhere, ignoring case, in one of the listed fields
    /// or any role. For example, "ali" matches FirstName "Alice" or an Email such as "ali@…". The
    /// text is not trimmed, so a leading space becomes part of the match.
    /// </summary>
    private bool FilterFunc(UserDto element)
    {
        if (string.IsNullOrWhiteSpace(searchString)) return true;
        var s = searchString;
        
        if (element.FirstName?.Contains(s, OrdinalIgnoreCase) == true) return true;
        if (element.LastName?.Contains(s, OrdinalIgnoreCase) == true) return true;
        if (element.Email?.Contains(s, OrdinalIgnoreCase) == true) return true;
        if (element.UserName?.Contains(s, OrdinalIgnoreCase) == true) return true;
        if (element.RegistrationNumber?.Contains(s, OrdinalIgnoreCase) == true) return true;
        if (element.Department?.Contains(s, OrdinalIgnoreCase) == true) return true;
        if (element.Title?.Contains(s, OrdinalIgnoreCase) == true) return true;
        if (element.Position?.Contains(s, OrdinalIgnoreCase) == true) return true;
        // Roles is checked last and only when non-null; one matching role name is enough.
        if (element.Roles != null && element.Roles.Any(r => r.Contains(s, OrdinalIgnoreCase))) return true;

        return false;
    }

    /// <summary>
    /// String concatenation turns null parts into empty strings. A null FirstName with LastName "B"
    /// gives " B", which sorts before names that start with a letter.
    /// </summary>
    private static object SortFullName(UserDto x) => x.FirstName + " " + x.LastName;
    private static object SortOrg(UserDto x) => x.Title + " " + x.Department;

    private async Task OpenCreateDialog()
    {
        // Create mode gets no User parameter. The OnSaved callback is bound to this page, so a
        // save in the dialog triggers LoadData and a re-render.
        var parameters = new DialogParameters
        {
            ["IsEditMode"] = false,
            ["Definitions"] = Definitions,
            ["AllUsers"] = UserList,
            ["OnSaved"] = EventCallback.Factory.Create(this, LoadData)
        };

        var options = new DialogOptions { CloseOnEscapeKey = true, MaxWidth = MaxWidth.ExtraLarge, FullWidth = true };
        // MudBlazor's ShowAsync returns once the dialog is open, not when it closes, so this
        // method does not wait for the result; the refresh depends on OnSaved.
        await DialogService.ShowAsync<UserDialog>(Loc["Users_CreateDialogTitle"].ToString(), parameters, options);
    }

    private async Task OpenEditDialog(UserDto user)
    {
        // The dialog edits a new UserDto instead of the row's object, so unsaved changes don't
        // show in the table. Only the properties listed here are copied; IsActive and Roles are
        // not set on the copy, and ProfilePicture shares the same array reference.
        var userDto = new UserDto
        {
            Id = user.Id,
            Email = user.Email,
            UserName = user.UserName,
            FirstName = user.FirstName,
            LastName = user.LastName,
            Title = user.Title,
            Department = user.Department,
            Position = user.Position,
            ManagerId = user.ManagerId,
            RegistrationNumber = user.RegistrationNumber,
            BirthDate = user.BirthDate,
            PhoneNumber = user.PhoneNumber,
            ProfilePicture = user.ProfilePicture
        };

        var parameters = new DialogParameters
        {
            ["User"] = userDto,
            ["IsEditMode"] = true,
            ["Definitions"] = Definitions,
            ["AllUsers"] = UserList,
            ["OnSaved"] = EventCallback.Factory.Create(this, LoadData)
        };

        var options = new DialogOptions { CloseOnEscapeKey = true, MaxWidth = MaxWidth.ExtraLarge, FullWidth = true };
        await DialogService.ShowAsync<UserDialog>(Loc["Users_EditDialogTitle"].ToString(), parameters, options);
    }

    private async Task DeleteUser(UserDto user)
    {
        // The confirmation text puts the user's email into the {0} slot of the localized message.
        bool? result = await DialogService.ShowMessageBoxAsync(
            Loc["Users_DeleteDialogTitle"].ToString(),
            string.Format(Loc["Users_DeleteConfirmMsg"].ToString(), user.Email),
            yesText: Loc["Btn_Delete"].ToString(),
            cancelText: Loc["Btn_Cancel"].ToString());

        // A dismissed box yields null and Cancel yields false; both skip the request.
        if (result == true)
        {
            try
            {
                var client = ClientFactory.CreateClient("identity");
                var httpResponse = await client.DeleteAsync($"/api/users/{user.Id}");
                
                if (httpResponse.IsSuccessStatusCode)
                {
                    Snackbar.Add(Loc["Users_DeleteSuccess"].ToString(), Severity.Success);
                    // The row's own object came from UserList, so Remove finds it. The event
                    // callback's re-render then drops the row without a refetch.
                    UserList.Remove(user);
                }
                else
                {
                    // A failed status shows the raw response body in the snackbar's {0} slot.
                    var error = await httpResponse.Content.ReadAsStringAsync();
                    Snackbar.Add(string.Format(Loc["Users_DeleteError"].ToString(), error), Severity.Error);
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add(string.Format(Loc["Common_UnexpectedError"].ToString(), ex.Message), Severity.Error);
            }
        }
    }

    private async Task ToggleUserStatus(UserDto user)
    {
        // Localized verb inserted as {1} in the confirmation message, with the email as {0}.
        var actionStr = user.IsActive ? Loc["Users_ActionDeactivate"].ToString() : Loc["Users_ActionActivate"].ToString();

        bool? result = await DialogService.ShowMessageBoxAsync(
            Loc["Users_ToggleStatusTitle"].ToString(),
            string.Format(Loc["Users_ToggleStatusConfirmMsg"].ToString(), user.Email, actionStr),
            yesText: Loc["Common_Yes"].ToString(),
            cancelText: Loc["Btn_Cancel"].ToString());

        if (result == true)
        {
            try
            {
                var client = ClientFactory.CreateClient("identity");
                // PUT with no request body; the server decides the new status, and the client only
                // inverts its own flag afterward.
                var httpResponse = await client.PutAsync($"/api/users/{user.Id}/toggle-status", null);
                
                if (httpResponse.IsSuccessStatusCode)
                {
                    user.IsActive = !user.IsActive; // Sync local list
                    // The localized status string is formatted through its ToString, which yields
                    // its value.
                    Snackbar.Add(string.Format(Loc["Users_ToggleStatusSuccess"].ToString(), user.IsActive ? Loc["Common_Active"] : Loc["Common_Passive"]), Severity.Success);
                    // Re-renders at once so the status badge, button color and icon reflect the
                    // flipped flag.
                    StateHasChanged();
                }
                else
                {
                    var error = await httpResponse.Content.ReadAsStringAsync();
                    Snackbar.Add(string.Format(Loc["Common_UpdateFailed"].ToString(), error), Severity.Error);
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add(string.Format(Loc["Common_UnexpectedError"].ToString(), ex.Message), Severity.Error);
            }
        }
    }
}
