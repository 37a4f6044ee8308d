/*
 * Shows and edits organization definitions of three kinds, each kept under a type key:
 * "Department", "Title" and "Position". OnInitializedAsync fetches definitions and then users
 * through the "identity" HTTP client into two fields that every tab reads. BuildRenderTree draws a
 * header and three tab panels, and each panel renders RenderDefinitionContent for its own key.
 * That fragment filters the shared definition list at render time and wires the create, edit and
 * delete buttons. Create and edit open DefinitionDialog with both lists and LoadDefinitions as its
 * OnSaved callback, while delete confirms, calls the API and removes the row from the local list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using MudBlazor;
using System.Net.Http;
using System.Net.Http.Json;
using FendaVio.Shared.Dtos;
using FendaVio.UI.Dialogs;
using FendaVio.Shared.Resources;
using Microsoft.Extensions.Localization;

namespace FendaVio.UI.Pages;

/// <summary>
/// The page answers the /definitions route and carries the Authorize attribute, so it is written as
/// a hand-built component with no markup file.
/// </summary>
[Authorize]
[Route("/definitions")]
public class Definitions : ComponentBase
{
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private IHttpClientFactory ClientFactory { get; set; } = default!;

    /// <summary>
    /// Holds the type key of the selected tab. It starts at "Department" to match the first panel
    /// and is kept in step by OnTabChanged.
    /// </summary>
    private string ActiveTab = "Department";
    /// <summary>
    /// Stays null until the first successful fetch, and the table area shows a spinner while it is
    /// null. If the first fetch throws, the field is not assigned, so it remains null and the
    /// spinner keeps showing.
    /// </summary>
    private List<OrganizationDefinitionDto>? DefinitionList;
    /// <summary>
    /// Passed to the dialogs as AllUsers. It stays null when the user fetch fails.
    /// </summary>
    private List<UserDto>? UserList;

    /// <summary>
    /// Material icon names handed to the three tab panels below.
    /// </summary>
    private const string DepartmentIcon = Icons.Material.Filled.Business;
    private const string TitleIcon = Icons.Material.Filled.Badge;
    private const string PositionIcon = Icons.Material.Filled.Work;

    /// <summary>
    /// Sequence numbers are fixed literals that rise in source order. This lets the renderer's diff
    /// match frames between renders, so they must never be computed or reused for a different call
    /// site.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // PageTitle's child content sets the browser document title to the localized page title.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, Loc["Definitions_PageTitle"]);
        }));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "space-y-8 pb-20");

        // Page header
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "flex flex-col md:flex-row md:items-center justify-between gap-5 border-b border-outline-variant/10 pb-6");
        builder.OpenElement(8, "div");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "flex items-center gap-3 mb-1");
        builder.AddMarkupContent(11, "<div class=\"w-8 h-8 rounded-lg bg-primary/10 flex items-center justify-center text-primary\"><span class=\"material-symbols-outlined text-[18px]\">corporate_fare</span></div>");
        builder.OpenElement(12, "h1");
        builder.AddAttribute(13, "class", "font-headline text-3xl font-bold text-on-surface tracking-tight truncate max-w-2xl");
        builder.AddContent(14, Loc["Definitions_PageHeader"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(16, "p");
        builder.AddAttribute(17, "class", "text-sm text-on-surface-variant mt-2 font-medium ml-11");
        builder.AddContent(18, Loc["Definitions_PageDesc"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Tabs
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "bg-surface-container-low dark:bg-[#1e1e1e] rounded-3xl border border-outline-variant/10 shadow-[0_12px_40px_rgba(0,0,0,0.03)] dark:shadow-[0_12px_40px_rgba(0,0,0,0.25)] overflow-hidden");
        builder.OpenComponent<MudTabs>(22);
        builder.AddComponentParameter(23, "Elevation", 0);
        builder.AddComponentParameter(24, "Rounded", true);
        builder.AddComponentParameter(25, "ApplyEffectsToContainer", true);
        builder.AddComponentParameter(26, "TabPanelsClass", "p-6");
        // The tab strip reports a new panel index here, and OnTabChanged turns that index into a
        // type key.
        builder.AddComponentParameter(27, "ActivePanelIndexChanged", EventCallback.Factory.Create<int>(this, OnTabChanged));
        builder.AddComponentParameter(28, "Class", "bg-transparent text-on-surface");
        // The panel order (Department, Title, Position) has to stay in line with the 0, 1, 2
        // mapping in OnTabChanged. Each panel's ID is the same type key that it passes to
        // RenderDefinitionContent.
        builder.AddAttribute(29, "ChildContent", (RenderFragment)(tabs =>
        {
            tabs.OpenComponent<MudTabPanel>(30);
            tabs.AddComponentParameter(31, "Text", (string)Loc["Definitions_TabDepartments"]);
            tabs.AddComponentParameter(32, "Icon", DepartmentIcon);
            tabs.AddComponentParameter(33, "ID", "Department");
            tabs.AddAttribute(34, "ChildContent", (RenderFragment)(panel => panel.AddContent(35, RenderDefinitionContent("Department"))));
            tabs.CloseComponent();

            tabs.OpenComponent<MudTabPanel>(37);
            tabs.AddComponentParameter(38, "Text", (string)Loc["Definitions_TabTitles"]);
            tabs.AddComponentParameter(39, "Icon", TitleIcon);
            tabs.AddComponentParameter(40, "ID", "Title");
            tabs.AddAttribute(41, "ChildContent", (RenderFragment)(panel => panel.AddContent(42, RenderDefinitionContent("Title"))));
            tabs.CloseComponent();

            tabs.OpenComponent<MudTabPanel>(44);
            tabs.AddComponentParameter(45, "Text", (string)Loc["Definitions_TabPositions"]);
            tabs.AddComponentParameter(46, "Icon", PositionIcon);
            tabs.AddComponentParameter(47, "ID", "Position");
            tabs.AddAttribute(48, "ChildContent", (RenderFragment)(panel => panel.AddContent(49, RenderDefinitionContent("Position"))));
            tabs.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Blazor renders once when the first await yields, so the spinner shows during loading. The
    /// definitions are awaited before the users, which means the two requests run one after the
    /// other.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadDefinitions();
        await LoadUsers();
    }

    /// <summary>
    /// Replaces the whole list with a fresh server copy, and the dialogs call it again after a
    /// save. On any exception the previous list is kept and the exception message is appended to
    /// the localized error in a snackbar.
    /// </summary>
    private async Task LoadDefinitions()
    {
        try
        {
            // The request paths are relative, so the named "identity" client needs a base address
            // in its registration.
            var client = ClientFactory.CreateClient("identity");
            // GetFromJsonAsync throws on a non-success status, which falls into the catch below. A
            // JSON null body would set the list back to null and bring the spinner back.
            DefinitionList = await client.GetFromJsonAsync<List<OrganizationDefinitionDto>>("/api/definitions");
        }
        catch (Exception ex)
        {
            Snackbar.Add($"{Loc["Definitions_LoadError"]}{ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Failures here go only to the console, not to a snackbar. The page then still works, but the
    /// dialogs receive a null user list.
    /// </summary>
    private async Task LoadUsers()
    {
        try
        {
            var client = ClientFactory.CreateClient("identity");
            UserList = await client.GetFromJsonAsync<List<UserDto>>("/api/users");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{Loc["Definitions_UsersLoadError"]}{ex.Message}");
        }
    }

    /// <summary>
    /// Maps the tab index to its type key, for example 2 becomes "Position". Any index outside 0 to
    /// 2 falls back to "Department".
    /// </summary>
    private void OnTabChanged(int index)
    {
        ActiveTab = index switch
        {
            0 => "Department",
            1 => "Title",
            2 => "Position",
            _ => "Department"
        };
    }

    /// <summary>
    /// Turns a type key into its localized label for titles, buttons and the empty message. An
    /// unknown key is returned as it is, so a new type would show its raw key until a case is added
    /// here.
    /// </summary>
    private string GetTabName(string type)
    {
        return type switch
        {
            "Department" => Loc["Definitions_TypeDepartment"].ToString(),
            "Title" => Loc["Definitions_TypeTitle"].ToString(),
            "Position" => Loc["Definitions_TypePosition"].ToString(),
            _ => type
        };
    }

    /// <summary>
    /// Returns a fragment rather than building at once, so DefinitionList is read each time the tab
    /// renders. A reload or a local removal therefore appears after the next render.
    /// </summary>
    private RenderFragment RenderDefinitionContent(string type) => builder =>
    {
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "space-y-6");

        // Actions bar inside tab panel
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "flex flex-col sm:flex-row justify-between items-start sm:items-center gap-4 bg-surface-container dark:bg-[#1a1a1a] px-6 py-5 border border-outline-variant/10 rounded-2xl shadow-sm");
        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "flex items-center gap-2");
        builder.AddMarkupContent(56, "<span class=\"material-symbols-outlined text-primary text-[20px]\">toc</span>");
        builder.OpenElement(57, "h3");
        builder.AddAttribute(58, "class", "font-headline text-sm font-bold text-on-surface uppercase tracking-wider");
        // The localized resource acts as a composite format string, and the tab label fills
        // placeholder {0}.
        builder.AddContent(59, string.Format(Loc["Definitions_ListTitle"], GetTabName(type)));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(61, "button");
        builder.AddAttribute(62, "class", "px-5 py-2.5 bg-primary text-on-primary hover:brightness-110 active:scale-95 rounded-xl text-xs font-bold shadow-md hover:shadow-lg transition-all duration-300 flex items-center gap-2 hover:scale-[1.02]");
        // The lambda captures this panel's type, so the dialog opens for the tab whose button was
        // clicked.
        builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenCreateDialog(type)));
        builder.AddMarkupContent(64, "<span class=\"material-symbols-outlined text-[18px]\">add</span>");
        builder.OpenElement(65, "span");
        builder.AddContent(66, string.Format(Loc["Definitions_NewBtn"], GetTabName(type)));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Data table
        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "bg-surface-container-high dark:bg-[#121212] rounded-2xl border border-outline-variant/10 overflow-hidden shadow-sm");
        // A null list means nothing has loaded yet, which is different from an empty list. An
        // empty list shows the no-data message instead.
        if (DefinitionList == null)
        {
            builder.AddMarkupContent(70, "<div class=\"flex justify-center py-12\"><div class=\"w-8 h-8 border-4 border-primary border-t-transparent rounded-full animate-spin\"></div></div>");
        }
        else
        {
            // Type must match the key exactly, including its case. For example, entries of types
            // "Department", "Title" and "Department" named "Sales" and "Admin" give the Department
            // tab two rows, shown as Admin and then Sales.
            var filtered = DefinitionList.Where(d => d.Type == type).OrderBy(d => d.Name).ToList();
            if (filtered.Count == 0)
            {
                builder.OpenElement(71, "div");
                builder.AddAttribute(72, "class", "p-12 text-center text-on-surface-variant/60 flex flex-col items-center gap-2");
                builder.AddMarkupContent(73, "<span class=\"material-symbols-outlined text-3xl\">info</span>");
                builder.OpenElement(74, "span");
                builder.AddAttribute(75, "class", "text-xs font-bold uppercase tracking-widest");
                // The label is lowercased with the current culture before it is placed in the
                // no-data text.
                builder.AddContent(76, string.Format(Loc["Definitions_NoData"], GetTabName(type).ToLower()));
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(77, "div");
                builder.AddAttribute(78, "class", "overflow-x-auto");
                builder.OpenElement(79, "table");
                builder.AddAttribute(80, "class", "w-full text-left border-collapse text-xs text-on-surface-variant");

                builder.OpenElement(81, "thead");
                builder.AddAttribute(82, "class", "bg-surface-container dark:bg-[#1a1a1a] border-b border-outline-variant/10 text-[10px] uppercase tracking-wider font-bold text-on-surface-variant/70");
                builder.OpenElement(83, "tr");
                builder.OpenElement(84, "th");
                builder.AddAttribute(85, "class", "px-6 py-4");
                builder.AddContent(86, Loc["Definitions_ColName"]);
                builder.CloseElement();
                // Titles have no parent column. Departments get the parent-department header and
                // positions get the generic parent header. These conditions must match the body
                // cells below, or the columns shift out of line.
                if (type != "Title")
                {
                    builder.OpenElement(87, "th");
                    builder.AddAttribute(88, "class", "px-6 py-4");
                    builder.AddContent(89, type == "Department" ? Loc["Definitions_ColParentDept"].ToString() : Loc["Definitions_ColParent"].ToString());
                    builder.CloseElement();
                }
                // Only departments show a manager column.
                if (type == "Department")
                {
                    builder.OpenElement(90, "th");
                    builder.AddAttribute(91, "class", "px-6 py-4");
                    builder.AddContent(92, Loc["Definitions_ColManager"]);
                    builder.CloseElement();
                }
                builder.OpenElement(93, "th");
                builder.AddAttribute(94, "class", "px-6 py-4 text-right");
                builder.AddContent(95, Loc["Definitions_ColActions"]);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(97, "tbody");
                builder.AddAttribute(98, "class", "divide-y divide-outline-variant/5");
                // Each pass of foreach gets a fresh definition variable, so every row's edit and
                // delete lambdas keep their own row.
                foreach (var definition in filtered)
                {
                    builder.OpenElement(99, "tr");
                    builder.AddAttribute(100, "class", "hover:bg-surface-container-low dark:hover:bg-[#1e1e1e] transition-colors");

                    builder.OpenElement(101, "td");
                    builder.AddAttribute(102, "class", "px-6 py-4 font-semibold text-on-surface");
                    builder.AddContent(103, definition.Name);
                    builder.CloseElement();

                    if (type != "Title")
                    {
                        builder.OpenElement(104, "td");
                        builder.AddAttribute(105, "class", "px-6 py-4");
                        // A null or empty ParentName shows a faded dash in place of the parent.
                        if (!string.IsNullOrEmpty(definition.ParentName))
                        {
                            builder.OpenElement(106, "div");
                            builder.AddAttribute(107, "class", "flex items-center text-xs");
                            builder.AddMarkupContent(108, "<span class=\"material-symbols-outlined text-[14px] text-on-surface-variant/50 mr-1\">subdirectory_arrow_right</span>");
                            builder.AddContent(109, definition.ParentName);
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.AddMarkupContent(110, "<span class=\"opacity-40\">-</span>");
                        }
                        builder.CloseElement();
                    }

                    if (type == "Department")
                    {
                        builder.OpenElement(111, "td");
                        builder.AddAttribute(112, "class", "px-6 py-4");
                        // The cell shows the raw ManagerId string. It does not look up a name in
                        // UserList.
                        if (!string.IsNullOrEmpty(definition.ManagerId))
                        {
                            builder.OpenElement(113, "span");
                            builder.AddAttribute(114, "class", "inline-flex items-center px-2.5 py-0.5 rounded-full text-[9px] font-bold bg-surface-container-highest text-on-surface-variant border border-outline-variant/10");
                            builder.AddContent(115, definition.ManagerId);
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.AddMarkupContent(116, "<span class=\"opacity-40\">-</span>");
                        }
                        builder.CloseElement();
                    }

                    builder.OpenElement(117, "td");
                    builder.AddAttribute(118, "class", "px-6 py-4 text-right");
                    builder.OpenElement(119, "div");
                    builder.AddAttribute(120, "class", "flex items-center justify-end gap-1.5");

                    builder.OpenElement(121, "button");
                    builder.AddAttribute(122, "class", "w-7 h-7 rounded-xl hover:bg-surface-container-highest dark:hover:bg-[#2c2c2c] flex items-center justify-center transition-all text-primary hover:scale-105 active:scale-95");
                    // Edit goes through OpenEditDialog, which works on a copy of this row.
                    builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditDialog(definition)));
                    builder.AddAttribute(124, "title", Loc["Definitions_EditTooltip"]);
                    builder.AddMarkupContent(125, "<span class=\"material-symbols-outlined text-[16px]\">edit</span>");
                    builder.CloseElement();

                    builder.OpenElement(127, "button");
                    builder.AddAttribute(128, "class", "w-7 h-7 rounded-xl hover:bg-error/10 flex items-center justify-center transition-all text-error hover:scale-105 active:scale-95");
                    // Delete asks for confirmation before any request is sent.
                    builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteDefinition(definition)));
                    builder.AddAttribute(130, "title", Loc["Definitions_DeleteTooltip"]);
                    builder.AddMarkupContent(131, "<span class=\"material-symbols-outlined text-[16px]\">delete</span>");
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.CloseElement();
    };

    /// <summary>
    /// Opens the dialog in create mode with an empty DTO and the selected type key. The dialog
    /// receives the full definition and user lists, and LoadDefinitions as the callback that
    /// refreshes the table after a save.
    /// </summary>
    private async Task OpenCreateDialog(string type)
    {
        var parameters = new DialogParameters
        {
            ["Definition"] = new OrganizationDefinitionDto(),
            ["IsEditMode"] = false,
            ["Type"] = type,
            ["AllDefinitions"] = DefinitionList,
            ["AllUsers"] = UserList,
            ["OnSaved"] = EventCallback.Factory.Create(this, LoadDefinitions)
        };

        var options = new DialogOptions
        {
            CloseOnEscapeKey = true,
            MaxWidth = MaxWidth.Large,
            FullWidth = true,
        };

        await DialogService.ShowAsync<DefinitionDialog>(string.Format(Loc["Definitions_NewDialogTitle"], GetTabName(type)), parameters, options);
    }

    private async Task OpenEditDialog(OrganizationDefinitionDto def)
    {
        // Copies the row property by property, so edits made in the dialog change this copy and
        // not the object the table shows. The table only changes when OnSaved reloads the list.
        // Any DTO property not listed here reaches the dialog with its default value.
        var resultDef = new OrganizationDefinitionDto
        {
            Id = def.Id,
            Type = def.Type,
            Name = def.Name,
            ParentId = def.ParentId,
            ManagerId = def.ManagerId,
            ParentName = def.ParentName
        };

        var parameters = new DialogParameters
        {
            ["Definition"] = resultDef,
            ["IsEditMode"] = true,
            ["Type"] = def.Type,
            ["AllDefinitions"] = DefinitionList,
            ["AllUsers"] = UserList,
            ["OnSaved"] = EventCallback.Factory.Create(this, LoadDefinitions)
        };

        var options = new DialogOptions
        {
            CloseOnEscapeKey = true,
            MaxWidth = MaxWidth.Large,
            FullWidth = true,
        };

        await DialogService.ShowAsync<DefinitionDialog>(string.Format(Loc["Definitions_EditDialogTitle"], GetTabName(def.Type)), parameters, options);
    }

    private async Task DeleteDefinition(OrganizationDefinitionDto def)
    {
        // The message box returns a nullable bool. Only the yes button gives true, while cancel or
        // dismissing it gives false or null.
        var result = await DialogService.ShowMessageBoxAsync(
            Loc["Definitions_DeleteDialogTitle"],
            string.Format(Loc["Definitions_DeleteDialogBody"], def.Name),
            yesText: Loc["Definitions_BtnDelete"],
            cancelText: Loc["Definitions_BtnCancel"]
        );

        if (result == true)
        {
            try
            {
                var client = ClientFactory.CreateClient("identity");
                // The row's Id is inserted directly into the delete path.
                var response = await client.DeleteAsync($"/api/definitions/{def.Id}");
                if (response.IsSuccessStatusCode)
                {
                    // The deleted row is removed from the local list by the same object reference
                    // instead of refetching. The click handler is an EventCallback, so the
                    // component re-renders after this method finishes.
                    if (DefinitionList != null)
                    {
                        DefinitionList.Remove(def);
                    }
                    Snackbar.Add(Loc["Definitions_DeleteSuccess"], Severity.Success);
                }
                else
                {
                    // A non-success status shows a general failure message with no server detail,
                    // and the list is left unchanged.
                    Snackbar.Add(Loc["Definitions_DeleteFailed"], Severity.Error);
                }
            }
            catch (Exception ex)
            {
                // Transport errors and other exceptions show their message after a localized
                // prefix, and the row stays in the list.
                Snackbar.Add($"{Loc["Definitions_ErrorPrefix"]}{ex.Message}", Severity.Error);
            }
        }
    }
}
