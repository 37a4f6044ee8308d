/*
 * Renders the tenant administration page as a hand-built Blazor render tree and manages tenants
 * through the "identity" HTTP client. OnInitializedAsync calls LoadTenants, which fills TenantList
 * for a MudTable with one row template per tenant. The create and edit buttons fill CurrentTenant
 * and flip IsEditMode and ShowDialog, which drive a single MudDialog holding a MudForm. SaveTenant
 * validates that form, then POSTs or PUTs CurrentTenant and reloads the list. DeleteTenant asks
 * for confirmation, sends a DELETE and reloads the list only when the server reports success.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using FendaVio.Shared.Models;
using FendaVio.Shared.Resources;
using System.Net.Http.Json;
using Microsoft.Extensions.Localization;

namespace FendaVio.UI.Pages.Admin;

/// <summary>
/// Each Authorize attribute must be satisfied. The second one limits the page to users in either of
/// the two listed roles.
/// </summary>
[Authorize]
[Authorize(Roles = "SuperAdmin, Admin")]
[Route("/admin/tenants")]
public class Tenants : ComponentBase
{
    /// <summary>
    /// This class string is shared by all header cells. The actions header appends " text-right" so
    /// it lines up with the right-aligned buttons in each row.
    /// </summary>
    private const string HeaderCellClass = "font-bold uppercase tracking-wider text-[11px] text-on-surface-variant/70 border-b border-outline-variant/10 px-6 py-4";

    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    /// <summary>
    /// Every HTTP call on this page creates the named "identity" client from this factory and uses
    /// relative "api/identity/tenants" paths.
    /// </summary>
    [Inject] private IHttpClientFactory HttpClientFactory { get; set; } = default!;
    /// <summary>
    /// All visible text, including column labels and snackbar messages, is looked up by resource
    /// key through this localizer.
    /// </summary>
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;

    /// <summary>
    /// LoadTenants replaces this list as a whole, and it is passed straight to the table as Items.
    /// </summary>
    private List<Tenant> TenantList = new();
    /// <summary>
    /// This is the dialog's working copy. The form fields write into it, and it is never the same
    /// object as a row in TenantList.
    /// </summary>
    private Tenant CurrentTenant = new();
    /// <summary>
    /// This flag is bound to the dialog's Visible parameter. VisibleChanged writes it back when the
    /// dialog closes itself.
    /// </summary>
    private bool ShowDialog;
    /// <summary>
    /// Chooses the dialog title and whether SaveTenant sends PUT or POST.
    /// </summary>
    private bool IsEditMode;
    /// <summary>
    /// Starts true so that the first render shows the spinner rather than an empty table.
    /// </summary>
    private bool Loading = true;
    
    // Form Validation
    private MudForm Form = null!;
    /// <summary>
    /// Mirrors the form's validity through IsValidChanged. While false, the Save button is
    /// disabled.
    /// </summary>
    private bool Success;
    
    private DialogOptions DialogOptions = new()
    {
        MaxWidth = MaxWidth.Small,
        FullWidth = true,
        CloseButton = true
    };

    /// <summary>
    /// Sequence numbers are fixed constants so the renderer can diff consistently between renders.
    /// The loading branch (21) and the table branch (22–34) use separate numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, Loc["Page_Tenants_Title"].Value)));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "space-y-8 pb-20");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "flex flex-col md:flex-row md:items-end justify-between gap-4");
        builder.OpenElement(7, "div");
        builder.OpenElement(8, "h1");
        builder.AddAttribute(9, "class", "font-headline text-3xl font-bold text-on-surface tracking-tight");
        builder.AddContent(10, Loc["Tenants_Header"].Value);
        builder.CloseElement();
        builder.OpenElement(11, "p");
        builder.AddAttribute(12, "class", "text-sm text-on-surface-variant mt-1 font-medium");
        builder.AddContent(13, Loc["Tenants_Desc"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "flex items-center gap-3");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "px-4 py-2 bg-gradient-to-br from-primary to-primary-container text-on-primary rounded-lg text-sm font-semibold flex items-center shadow-lg transition-all duration-300 scale-95 active:scale-90");
        // The EventCallback is created with this component as receiver, so the page re-renders
        // after OpenCreateDialog sets the dialog state.
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateDialog));
        builder.AddMarkupContent(19, "<span class=\"material-symbols-outlined mr-2\">add</span>\r\n                ");
        builder.AddContent(20, Loc["Btn_NewTenant"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // While Loading is true only the spinner markup is emitted, and the table is left out of
        // the tree entirely.
        if (Loading)
        {
            builder.AddMarkupContent(21, "<div class=\"flex justify-center py-20\"><div class=\"w-10 h-10 border-4 border-primary border-t-transparent rounded-full animate-spin\"></div></div>");
        }
        else
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "bg-surface-container-low rounded-xl border border-outline-variant/10 shadow-[0_8px_30px_rgb(0,0,0,0.04)] dark:shadow-[0_8px_30px_rgb(0,0,0,0.2)] overflow-hidden");
            builder.OpenComponent<MudTable<Tenant>>(24);
            builder.AddComponentParameter(25, "Items", TenantList);
            builder.AddComponentParameter(26, "Loading", Loading);
            builder.AddComponentParameter(27, "Hover", true);
            builder.AddComponentParameter(28, "Breakpoint", Breakpoint.Sm);
            builder.AddComponentParameter(29, "LoadingProgressColor", Color.Info);
            builder.AddComponentParameter(30, "Elevation", 0);
            builder.AddComponentParameter(31, "Class", "bg-transparent text-on-surface");
            builder.AddComponentParameter(32, "HeaderContent", (RenderFragment)RenderTableHeader);
            // For each tenant, the template returns a fragment that draws that tenant's cells
            // through RenderTableRow.
            builder.AddComponentParameter(33, "RowTemplate", (RenderFragment<Tenant>)(tenant => row => RenderTableRow(row, tenant)));
            builder.AddComponentParameter(34, "PagerContent", (RenderFragment)RenderTablePager);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();

        // The dialog sits outside the page div and is always in the tree. Whether it shows is
        // decided only by the Visible parameter.
        builder.OpenComponent<MudDialog>(35);
        builder.AddComponentParameter(36, "Options", DialogOptions);
        builder.AddComponentParameter(37, "Visible", ShowDialog);
        // Keeps ShowDialog in step when the dialog closes on its own, for example through its
        // close button.
        builder.AddComponentParameter(38, "VisibleChanged", EventCallback.Factory.Create<bool>(this, visible => ShowDialog = visible));
        builder.AddComponentParameter(39, "TitleContent", (RenderFragment)RenderDialogTitle);
        builder.AddComponentParameter(40, "DialogContent", (RenderFragment)RenderTenantForm);
        builder.AddComponentParameter(41, "DialogActions", (RenderFragment)RenderDialogActions);
        builder.CloseComponent();
    }

    private void RenderTableHeader(RenderTreeBuilder builder)
    {
        RenderHeaderCell(builder, 0, HeaderCellClass, "Tenants_ColId");
        RenderHeaderCell(builder, 1, HeaderCellClass, "Tenants_ColName");
        RenderHeaderCell(builder, 2, HeaderCellClass, "Tenants_ColStatus");
        RenderHeaderCell(builder, 3, HeaderCellClass, "Tenants_ColCreatedAt");
        RenderHeaderCell(builder, 4, HeaderCellClass + " text-right", "Tenants_ColActions");
    }

    private void RenderHeaderCell(RenderTreeBuilder builder, int sequence, string cssClass, string textKey)
    {
        // The region gives each header cell its own sequence space, so the inner numbers 0–3 can
        // repeat across the five calls without clashing.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTh>(0);
        builder.AddComponentParameter(1, "Class", cssClass);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(cell => cell.AddContent(3, Loc[textKey].Value)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderTableRow(RenderTreeBuilder builder, Tenant tenant)
    {
        // Each cell passes its column's header key, which RenderCell uses as the cell's DataLabel,
        // so cells stay labelled when the table stacks below the Sm breakpoint.
        RenderCell(builder, 0, "px-6 py-4 border-b border-outline-variant/5 text-[10px] text-on-surface-variant opacity-60", "Tenants_ColId",
            cell => cell.AddContent(0, tenant.Id));

        RenderCell(builder, 1, "px-6 py-4 border-b border-outline-variant/5 text-sm font-bold text-on-surface", "Tenants_ColName",
            cell => cell.AddContent(0, tenant.Name));

        RenderCell(builder, 2, "px-6 py-4 border-b border-outline-variant/5", "Tenants_ColStatus", cell =>
        {
            // The active and passive badges use different sequence numbers (0–2 versus 3–5), so
            // switching a tenant's state replaces the badge instead of patching it.
            if (tenant.IsActive)
            {
                cell.OpenElement(0, "span");
                cell.AddAttribute(1, "class", "inline-flex items-center px-2.5 py-0.5 rounded-full text-[10px] font-bold uppercase tracking-wide bg-success/10 text-success border border-success/20");
                cell.AddContent(2, Loc["Common_Active"].Value);
                cell.CloseElement();
            }
            else
            {
                cell.OpenElement(3, "span");
                cell.AddAttribute(4, "class", "inline-flex items-center px-2.5 py-0.5 rounded-full text-[10px] font-bold uppercase tracking-wide bg-error/10 text-error border border-error/20");
                cell.AddContent(5, Loc["Common_Passive"].Value);
                cell.CloseElement();
            }
        });

        // CreatedAt is converted to local time and formatted with the "g" general short date and
        // time pattern of the current culture.
        RenderCell(builder, 3, "px-6 py-4 border-b border-outline-variant/5 text-xs text-on-surface-variant", "Tenants_ColCreatedAt",
            cell => cell.AddContent(0, tenant.CreatedAt.ToLocalTime().ToString("g")));

        RenderCell(builder, 4, "px-6 py-4 border-b border-outline-variant/5 text-right", "Tenants_ColActions", cell =>
        {
            cell.OpenElement(0, "div");
            cell.AddAttribute(1, "class", "flex items-center justify-end gap-1");
            cell.OpenElement(2, "button");
            cell.AddAttribute(3, "class", "inline-flex items-center justify-center w-8 h-8 rounded-lg bg-surface-container-lowest text-primary hover:bg-primary/10 transition-all border border-outline-variant/10 shadow-sm");
            // The lambda captures this row's tenant, so each row's edit and delete buttons act on
            // their own tenant.
            cell.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditDialog(tenant)));
            cell.AddMarkupContent(5, "<span class=\"material-symbols-outlined text-[16px]\">edit</span>");
            cell.CloseElement();
            cell.OpenElement(6, "button");
            cell.AddAttribute(7, "class", "inline-flex items-center justify-center w-8 h-8 rounded-lg bg-surface-container-lowest text-error hover:bg-error/10 transition-all border border-outline-variant/10 shadow-sm");
            cell.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteTenant(tenant)));
            cell.AddMarkupContent(9, "<span class=\"material-symbols-outlined text-[16px]\">delete</span>");
            cell.CloseElement();
            cell.CloseElement();
        });
    }

    /// <summary>
    /// Uses the same region pattern as RenderHeaderCell. The caller's fragment becomes the MudTd
    /// content, and its inner sequence numbers are local to that fragment.
    /// </summary>
    private void RenderCell(RenderTreeBuilder builder, int sequence, string cssClass, string labelKey, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "Class", cssClass);
        builder.AddComponentParameter(2, "DataLabel", Loc[labelKey].Value);
        builder.AddComponentParameter(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// This method is static because it reads no page state. The pager is rendered with default
    /// parameters inside a styled wrapper.
    /// </summary>
    private static void RenderTablePager(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "px-6 py-4 border-t border-outline-variant/10 bg-surface-container-lowest/30");
        builder.OpenComponent<MudTablePager>(2);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderDialogTitle(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h6);
        // The title is chosen at render time, so it follows IsEditMode as set by the open methods.
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(text =>
            text.AddContent(3, IsEditMode ? Loc["Tenants_DialogEdit"].Value : Loc["Tenants_DialogNew"].Value)));
        builder.CloseComponent();
    }

    private void RenderTenantForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudForm>(0);
        builder.AddComponentParameter(1, "IsValid", Success);
        // Together with IsValid, this forms a two-way binding that keeps Success equal to the
        // form's current validity.
        builder.AddComponentParameter(2, "IsValidChanged", EventCallback.Factory.Create<bool>(this, valid => Success = valid));
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)RenderTenantFields);
        // Stores the rendered MudForm so SaveTenant can call Validate on it.
        builder.AddComponentReferenceCapture(4, form => Form = (MudForm)form);
        builder.CloseComponent();
    }

    private void RenderTenantFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddComponentParameter(1, "Label", Loc["Tenants_FieldName"].Value);
        builder.AddComponentParameter(2, "Required", true);
        builder.AddComponentParameter(3, "RequiredError", Loc["Tenants_FieldNameRequired"].Value);
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        builder.AddComponentParameter(5, "Class", "mb-3");
        // Value and ValueChanged bind the field two ways to CurrentTenant.Name. The switch below
        // does the same for IsActive.
        builder.AddComponentParameter(6, "Value", CurrentTenant.Name);
        builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, name => CurrentTenant.Name = name));
        builder.CloseComponent();

        builder.OpenComponent<MudSwitch<bool>>(8);
        builder.AddComponentParameter(9, "Label", Loc["Tenants_FieldActive"].Value);
        builder.AddComponentParameter(10, "Color", Color.Primary);
        builder.AddComponentParameter(11, "Value", CurrentTenant.IsActive);
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<bool>(this, active => CurrentTenant.IsActive = active));
        builder.CloseComponent();
    }

    private void RenderDialogActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(text => text.AddContent(3, Loc["Btn_Cancel"].Value)));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(4);
        builder.AddComponentParameter(5, "Color", Color.Primary);
        builder.AddComponentParameter(6, "Variant", Variant.Filled);
        builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveTenant));
        // Save stays disabled until the form has reported itself valid.
        builder.AddComponentParameter(8, "Disabled", !Success);
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(text => text.AddContent(10, Loc["Btn_Save"].Value)));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Once this completes, Blazor renders again, and Loading is then false.
        await LoadTenants();
    }

    private async Task LoadTenants()
    {
        // Loading is reset in the finally block, so a failed request still leaves the spinner off.
        Loading = true;
        try
        {
            var client = HttpClientFactory.CreateClient("identity");
            // GetFromJsonAsync throws on a non-success status code, which is reported in the
            // catch. A JSON null body becomes an empty list.
            var response = await client.GetFromJsonAsync<List<Tenant>>("api/identity/tenants");
            TenantList = response ?? new List<Tenant>();
        }
        catch (Exception ex)
        {
            // On failure TenantList keeps its previous contents, and the localized text is
            // combined with the exception message.
            Snackbar.Add($"{Loc["Tenants_LoadError"]}: {ex.Message}", Severity.Error);
        }
        finally
        {
            Loading = false;
        }
    }

    private void OpenCreateDialog()
    {
        // A new tenant starts as active, with every other property at its default.
        CurrentTenant = new Tenant { IsActive = true };
        IsEditMode = false;
        ShowDialog = true;
    }

    private void OpenEditDialog(Tenant tenant)
    {
        // Copying the fields means edits made in the dialog do not touch the row shown in the
        // table. Cancelling therefore discards them, and saved changes appear only after the
        // reload.
        CurrentTenant = new Tenant
        {
            Id = tenant.Id,
            Name = tenant.Name,
            IsActive = tenant.IsActive,
            CreatedAt = tenant.CreatedAt,
            MaxUsers = tenant.MaxUsers
        };
        IsEditMode = true;
        ShowDialog = true;
    }

    private void CloseDialog()
    {
        ShowDialog = false;
    }

    private async Task SaveTenant()
    {
        // Validation is run again here before the check. The Required rule on Name stops an empty
        // name from being sent.
        await Form.Validate();
        if (!Form.IsValid) return;

        try
        {
            var client = HttpClientFactory.CreateClient("identity");
            if (IsEditMode)
            {
                // The tenant's Id goes in the route, and the whole working copy is sent as the
                // JSON body.
                var response = await client.PutAsJsonAsync($"api/identity/tenants/{CurrentTenant.Id}", CurrentTenant);
                if (response.IsSuccessStatusCode)
                    Snackbar.Add(Loc["Tenants_UpdateSuccess"], Severity.Success);
                else
                    Snackbar.Add(Loc["Tenants_UpdateError"], Severity.Error);
            }
            else
            {
                var response = await client.PostAsJsonAsync("api/identity/tenants", CurrentTenant);
                if (response.IsSuccessStatusCode)
                    Snackbar.Add(Loc["Tenants_CreateSuccess"], Severity.Success);
                else
                    Snackbar.Add(Loc["Tenants_CreateError"], Severity.Error);
            }
            
            // This runs for both success and error status codes. Only an exception skips it, and
            // in that case the dialog stays open with the user's input.
            ShowDialog = false;
            await LoadTenants();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"{Loc["Tenants_SaveError"]}: {ex.Message}", Severity.Error);
        }
    }

    private async Task DeleteTenant(Tenant tenant)
    {
        // The format string receives the tenant name as argument 0. The message box returns a
        // nullable bool.
        var confirm = await DialogService.ShowMessageBoxAsync(
            Loc["Tenants_DeleteConfirmTitle"], 
            string.Format(Loc["Tenants_DeleteConfirmDesc"], tenant.Name), 
            Loc["Btn_Yes"], 
            cancelText: Loc["Btn_No"]);

        // The result is compared with true because the value is nullable. Both false and null, for
        // example when the box is dismissed, leave the tenant untouched.
        if (confirm == true)
        {
            try
            {
                var client = HttpClientFactory.CreateClient("identity");
                var response = await client.DeleteAsync($"api/identity/tenants/{tenant.Id}");
                if (response.IsSuccessStatusCode)
                {
                    Snackbar.Add(Loc["Tenants_DeleteSuccess"], Severity.Success);
                    // The list is reloaded only after a successful delete. An error status leaves
                    // the table as it was.
                    await LoadTenants();
                }
                else
                {
                    Snackbar.Add(Loc["Tenants_DeleteError"], Severity.Error);
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add($"{Loc["Tenants_DeleteError"]}: {ex.Message}", Severity.Error);
            }
        }
    }
}
