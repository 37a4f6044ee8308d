/*
 * Shows a page that lists webhook subscriptions from the "workflow" HTTP client and lets the user
 * create, test and delete them. OnInitializedAsync loads the subscription list and then the
 * selectable event names into component fields. BuildRenderTree draws a spinner, an empty-state
 * card or a MudTable from those fields, and BuildTableHeader and BuildTableRow fill the table's
 * header and row templates. Create and delete reload the list after a successful call, while test
 * only reports the outcome. Every HTTP call reads a bearer token from the current user's claims
 * and attaches it to a newly created client when one is present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using FendaVio.Shared.Resources;
using FendaVio.UI.Dialogs;

namespace FendaVio.UI.Pages;

/// <summary>
/// Requires an authenticated user, and the class is not partial, so all of the page's markup comes
/// from the BuildRenderTree override below.
/// </summary>
[Authorize]
[Route("/webhooks")]
public class Webhooks : ComponentBase
{
    /// <summary>
    /// Shared by both "new webhook" buttons so the header button and the empty-state button look
    /// the same.
    /// </summary>
    private const string PrimaryButtonClass = "px-5 py-2.5 bg-primary text-on-primary hover:brightness-110 active:scale-95 rounded-xl text-xs font-bold shadow-md hover:shadow-lg transition-all duration-300 flex items-center gap-2 hover:scale-[1.02]";
    /// <summary>
    /// Used by every header cell; the actions header adds text-right so it lines up with its
    /// right-aligned row cell.
    /// </summary>
    private const string HeaderCellClass = "font-bold uppercase tracking-wider text-[11px] text-on-surface-variant/70 border-b border-outline-variant/10 px-6 py-4 bg-surface-container/50 dark:bg-[#1a1a1a]";
    /// <summary>
    /// Base class for every row cell; BuildTableRow adds per-column typography or alignment to it.
    /// </summary>
    private const string RowCellClass = "px-6 py-4 border-b border-outline-variant/5 dark:bg-[#1e1e1e]";
    /// <summary>
    /// Added to both the empty-state card and the table wrapper so they share one shadow in light
    /// and dark mode.
    /// </summary>
    private const string CardShadowClass = "shadow-[0_12px_40px_rgba(0,0,0,0.03)] dark:shadow-[0_12px_40px_rgba(0,0,0,0.25)]";

    [Inject]
    private IStringLocalizer<SharedResource> Loc { get; set; } = null!;

    [Inject]
    private IDialogService DialogService { get; set; } = null!;
    
    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    [Inject]
    private IHttpClientFactory HttpClientFactory { get; set; } = null!;

    /// <summary>
    /// Awaited before every API call to read the user's token claim; the value cascades from an
    /// ancestor authentication state provider.
    /// </summary>
    [CascadingParameter]
    private Task<Microsoft.AspNetCore.Components.Authorization.AuthenticationState> AuthenticationStateTask { get; set; } = null!;

    /// <summary>
    /// Starts empty and is replaced as a whole by LoadData; a failed load keeps the previous list,
    /// so a first-load failure leaves the empty-state card showing.
    /// </summary>
    private List<WebhookSubscriptionDto> webhooks = new();
    /// <summary>
    /// Event names handed to the create dialog; stays empty if LoadEvents fails, because that
    /// method swallows its errors.
    /// </summary>
    private List<string> availableEvents = new();
    /// <summary>
    /// Starts true so the first render, which can happen before the initial load finishes, shows
    /// the spinner and not the empty-state card.
    /// </summary>
    private bool isLoading = true;

    /// <summary>
    /// Sequence numbers are fixed per source position so Blazor's diff can match frames between
    /// renders; the three branches use separate ranges (23, 24-37, 38-47), so switching branches
    /// never reuses a number for a different frame.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, Loc["Webhooks_PageTitle"])));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "space-y-8 pb-20");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "flex flex-col md:flex-row md:items-center justify-between gap-6 border-b border-outline-variant/10 pb-6");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "flex items-center gap-4.5");
        builder.AddMarkupContent(8, "<div class=\"w-14 h-14 rounded-2xl bg-primary/10 text-primary flex items-center justify-center shadow-inner\"><span class=\"material-symbols-outlined text-[28px] font-bold\">webhook</span></div>");
        builder.OpenElement(9, "div");
        builder.OpenElement(10, "h1");
        builder.AddAttribute(11, "class", "font-headline text-2xl font-black text-on-surface tracking-tight");
        builder.AddContent(12, Loc["Webhooks_PageHeader"]);
        builder.CloseElement();
        builder.OpenElement(13, "p");
        builder.AddAttribute(14, "class", "text-xs text-on-surface-variant mt-1 font-semibold tracking-wide uppercase opacity-75");
        builder.AddContent(15, Loc["Webhooks_PageDesc"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "flex items-center gap-3");
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "class", PrimaryButtonClass);
        // This button and the empty-state button open the same create dialog;
        // EventCallback.Factory binds the handler to this component so it re-renders after the
        // handler completes.
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateDialog));
        builder.AddMarkupContent(21, "<span class=\"material-symbols-outlined text-[16px]\">add_circle</span>");
        builder.AddContent(22, Loc["Webhooks_NewBtn"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Exactly one of three states renders: the spinner while loading, the empty-state card
        // when the list has no items, and the table otherwise.
        if (isLoading)
        {
            builder.AddMarkupContent(23, "<div class=\"flex justify-center py-20\"><div class=\"w-10 h-10 border-4 border-primary border-t-transparent rounded-full animate-spin\"></div></div>");
        }
        else if (webhooks == null || !webhooks.Any())
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "p-8 bg-surface-container-low dark:bg-[#1e1e1e] rounded-3xl border border-outline-variant/10 flex flex-col items-center justify-center text-center max-w-lg mx-auto mt-12 " + CardShadowClass);
            builder.AddMarkupContent(26, "<div class=\"w-16 h-16 rounded-full bg-primary/10 text-primary flex items-center justify-center mb-4\"><span class=\"material-symbols-outlined text-[32px]\">webhook</span></div>");
            builder.OpenElement(27, "h3");
            builder.AddAttribute(28, "class", "font-headline text-lg font-bold text-on-surface mb-2");
            builder.AddContent(29, Loc["Webhooks_NoWebhookTitle"]);
            builder.CloseElement();
            builder.OpenElement(30, "p");
            builder.AddAttribute(31, "class", "text-xs text-on-surface-variant mb-6 leading-relaxed max-w-sm");
            builder.AddContent(32, Loc["Webhooks_NoWebhookDesc"]);
            builder.CloseElement();
            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "class", PrimaryButtonClass);
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateDialog));
            builder.AddMarkupContent(36, "<span class=\"material-symbols-outlined text-[16px]\">add_circle</span>");
            builder.AddContent(37, Loc["Webhooks_CreateFirstBtn"]);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "bg-surface-container-low dark:bg-[#1e1e1e] rounded-3xl border border-outline-variant/10 " + CardShadowClass + " overflow-hidden");
            // MudTable renders HeaderContent once and calls RowTemplate for each item in Items.
            builder.OpenComponent<MudTable<WebhookSubscriptionDto>>(40);
            builder.AddComponentParameter(41, "Items", webhooks);
            builder.AddComponentParameter(42, "Hover", true);
            // Below the Sm breakpoint MudTable stacks each row and shows each cell's DataLabel
            // next to its value.
            builder.AddComponentParameter(43, "Breakpoint", Breakpoint.Sm);
            builder.AddComponentParameter(44, "Elevation", 0);
            builder.AddComponentParameter(45, "Class", "bg-transparent text-on-surface");
            builder.AddComponentParameter(46, "HeaderContent", (RenderFragment)BuildTableHeader);
            // The RenderFragment<T> takes the row item and returns a fragment; row is that
            // fragment's builder, which is passed on together with the item.
            builder.AddComponentParameter(47, "RowTemplate", (RenderFragment<WebhookSubscriptionDto>)(webhook => row => BuildTableRow(row, webhook)));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Adds six header cells in the same order as the six cells BuildTableRow adds; changing one
    /// without the other misaligns the columns.
    /// </summary>
    private void BuildTableHeader(RenderTreeBuilder builder)
    {
        AddHeaderCell(builder, "Webhooks_ColName", HeaderCellClass);
        AddHeaderCell(builder, "Webhooks_ColUrl", HeaderCellClass);
        AddHeaderCell(builder, "Webhooks_ColEvents", HeaderCellClass);
        AddHeaderCell(builder, "Webhooks_ColStatus", HeaderCellClass);
        AddHeaderCell(builder, "Webhooks_ColCreator", HeaderCellClass);
        AddHeaderCell(builder, "Webhooks_ColActions", HeaderCellClass + " text-right");
    }

    /// <summary>
    /// Each MudTh gets its own child builder, so sequence numbers restart at 0 on each call. The
    /// key is looked up in the localizer at render time, so the text follows the current culture.
    /// </summary>
    private void AddHeaderCell(RenderTreeBuilder builder, string key, string cssClass)
    {
        builder.OpenComponent<MudTh>(0);
        builder.AddComponentParameter(1, "Class", cssClass);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, Loc[key])));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps content in a MudTd; DataLabel is the text shown beside the value in the stacked
    /// small-screen layout.
    /// </summary>
    private static void AddRowCell(RenderTreeBuilder builder, string cssClass, string dataLabel, RenderFragment content)
    {
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "Class", cssClass);
        builder.AddComponentParameter(2, "DataLabel", dataLabel);
        builder.AddComponentParameter(3, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Called once per subscription by the table's RowTemplate; the lambdas capture webhook, so
    /// each row's cells and buttons act on their own item.
    /// </summary>
    private void BuildTableRow(RenderTreeBuilder builder, WebhookSubscriptionDto webhook)
    {
        // The DataLabel strings in this method are fixed literals, not localizer keys like the
        // header texts.
        AddRowCell(builder, RowCellClass + " text-sm font-bold text-on-surface", "Ad", cell => cell.AddContent(0, webhook.Name));

        AddRowCell(builder, RowCellClass, "Hedef URL", cell =>
        {
            cell.OpenElement(0, "div");
            cell.AddAttribute(1, "class", "flex items-center gap-2");
            // The POST badge is static markup shown on every row and does not come from the
            // subscription data.
            cell.AddMarkupContent(2, "<span class=\"inline-flex items-center px-2 py-0.5 rounded bg-surface-container-lowest dark:bg-[#121212] border border-outline-variant/10 text-[10px] font-bold text-primary\">POST</span>");
            cell.OpenElement(3, "span");
            cell.AddAttribute(4, "class", "text-xs text-on-surface-variant font-mono font-medium");
            cell.AddContent(5, webhook.Url);
            cell.CloseElement();
            cell.CloseElement();
        });

        AddRowCell(builder, RowCellClass, "Olaylar", cell =>
        {
            cell.OpenElement(0, "div");
            cell.AddAttribute(1, "class", "flex flex-wrap gap-1");
            // A "*" entry anywhere in Events replaces all individual badges with a single
            // all-events badge.
            if (webhook.Events.Contains("*"))
            {
                cell.OpenElement(2, "span");
                cell.AddAttribute(3, "class", "inline-flex items-center px-2 py-0.5 rounded-full text-[9px] font-bold uppercase tracking-wider bg-surface-container-highest dark:bg-[#121212] text-on-surface-variant border border-outline-variant/10");
                cell.AddContent(4, Loc["Webhooks_AllEvents"]);
                cell.CloseElement();
            }
            else
            {
                // At most two event names are shown. For Events [a, b, c, d] this renders a and b,
                // and the overflow badge below shows +2. An empty list renders no badge.
                foreach (var eventName in webhook.Events.Take(2))
                {
                    // The loop reuses sequence numbers 5-7 on every pass, because they mark the
                    // source position and not the iteration.
                    cell.OpenElement(5, "span");
                    cell.AddAttribute(6, "class", "inline-flex items-center px-2 py-0.5 rounded-full text-[9px] font-bold uppercase tracking-wider bg-primary/10 text-primary border border-primary/20");
                    cell.AddContent(7, eventName);
                    cell.CloseElement();
                }
                if (webhook.Events.Count > 2)
                {
                    cell.OpenElement(8, "span");
                    cell.AddAttribute(9, "class", "inline-flex items-center px-2 py-0.5 rounded-full text-[9px] font-bold bg-surface-container-highest dark:bg-[#121212] text-on-surface-variant border border-outline-variant/10");
                    cell.AddContent(10, "+");
                    // Count minus the two names already shown; this line runs only when Count
                    // exceeds 2, so the number is at least 1.
                    cell.AddContent(11, webhook.Events.Count - 2);
                    cell.CloseElement();
                }
            }
            cell.CloseElement();
        });

        AddRowCell(builder, RowCellClass, "Durum", cell =>
        {
            // IsActive selects a success or error badge; the two branches use different sequence
            // numbers, so the diff treats them as distinct frames.
            if (webhook.IsActive)
            {
                cell.OpenElement(0, "span");
                cell.AddAttribute(1, "class", "inline-flex items-center px-2.5 py-0.5 rounded-full text-[10px] font-bold uppercase tracking-wide bg-success/10 text-success border border-success/20");
                cell.AddContent(2, Loc["Webhooks_StatusActive"]);
                cell.CloseElement();
            }
            else
            {
                cell.OpenElement(3, "span");
                cell.AddAttribute(4, "class", "inline-flex items-center px-2.5 py-0.5 rounded-full text-[10px] font-bold uppercase tracking-wide bg-error/10 text-error border border-error/20");
                cell.AddContent(5, Loc["Webhooks_StatusInactive"]);
                cell.CloseElement();
            }
        });

        AddRowCell(builder, RowCellClass + " text-xs font-semibold text-on-surface-variant", "Oluşturan", cell => cell.AddContent(0, webhook.CreatedBy));

        AddRowCell(builder, RowCellClass + " text-right", "İşlemler", cell =>
        {
            cell.OpenElement(0, "div");
            cell.AddAttribute(1, "class", "flex items-center justify-end gap-2");

            cell.OpenElement(2, "button");
            cell.AddAttribute(3, "class", "inline-flex items-center justify-center w-8 h-8 rounded-xl bg-primary/10 text-primary hover:bg-primary hover:text-white transition-all duration-300 hover:scale-105 active:scale-95 shadow-sm");
            // The lambda captures this row's webhook, so each test or delete button targets the
            // subscription in its own row.
            cell.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TestWebhook(webhook)));
            cell.AddAttribute(5, "title", Loc["Webhooks_TestTooltip"]);
            cell.AddMarkupContent(6, "<span class=\"material-symbols-outlined text-[16px]\">send</span>");
            cell.CloseElement();

            cell.OpenElement(7, "button");
            cell.AddAttribute(8, "class", "inline-flex items-center justify-center w-8 h-8 rounded-xl bg-error/10 text-error hover:bg-error hover:text-white transition-all duration-300 hover:scale-105 active:scale-95 shadow-sm");
            cell.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteWebhook(webhook)));
            cell.AddAttribute(10, "title", Loc["Webhooks_DeleteTooltip"]);
            cell.AddMarkupContent(11, "<span class=\"material-symbols-outlined text-[16px]\">delete</span>");
            cell.CloseElement();

            cell.CloseElement();
        });
    }

    /// <summary>
    /// Runs the two loads one after the other, not in parallel; the framework renders again once
    /// the method finishes, and by then isLoading is already false.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadData();
        await LoadEvents();
    }

    /// <summary>
    /// Replaces webhooks with the server's list and sets isLoading around the request. Called at
    /// start-up and after each successful create or delete.
    /// </summary>
    private async Task LoadData()
    {
        isLoading = true;
        try
        {
            var authState = await AuthenticationStateTask;
            // The token comes from a claim on the signed-in user; with no such claim, or an empty
            // one, the request goes out without an Authorization header.
            var token = authState.User.FindFirst("FendaVioToken")?.Value;
            // IHttpClientFactory returns a new HttpClient on each call, so setting
            // DefaultRequestHeaders here affects only this client.
            var client = HttpClientFactory.CreateClient("workflow");

            if (!string.IsNullOrEmpty(token))
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }

            var response = await client.GetFromJsonAsync<List<WebhookSubscriptionDto>>("api/webhooks");
            // A JSON null body yields null, which becomes an empty list so the empty-state branch
            // renders.
            webhooks = response ?? new List<WebhookSubscriptionDto>();
        }
        catch (Exception ex)
        {
            // The exception message is appended directly after the localized prefix, and the list
            // keeps its previous contents.
            Snackbar.Add($"{Loc["Webhooks_LoadError"]}{ex.Message}", Severity.Error);
        }
        finally
        {
            // Cleared in finally so that a failed load also ends the spinner state.
            isLoading = false;
        }
    }

    private async Task LoadEvents()
    {
        try
        {
            var authState = await AuthenticationStateTask;
            var token = authState.User.FindFirst("FendaVioToken")?.Value;
            var client = HttpClientFactory.CreateClient("workflow");

            if (!string.IsNullOrEmpty(token))
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }

            // Fetches the event names for the create dialog; any failure leaves availableEvents
            // unchanged, which is empty on first load, and shows the user no message.
            var events = await client.GetFromJsonAsync<List<string>>("api/webhooks/events");
            availableEvents = events ?? new List<string>();
        }
        catch
        {
            // Suppress
        }
    }

    /// <summary>
    /// Passes availableEvents as the dialog's AvailableEvents parameter, using the list as it
    /// stands when the dialog opens.
    /// </summary>
    private async Task OpenCreateDialog()
    {
        var parameters = new DialogParameters
        {
            { "AvailableEvents", availableEvents }
        };
        // The dialog has no close button, but Escape closes it, and that yields a canceled result.
        var options = new DialogOptions { CloseButton = false, CloseOnEscapeKey = true, MaxWidth = MaxWidth.Medium, FullWidth = true };
        var dialog = await DialogService.ShowAsync<CreateWebhookDialog>(Loc["Webhooks_CreateDialogTitle"], parameters, options);
        var result = await dialog.Result;

        // Nothing is saved when the result is null, is canceled, or carries data of another type.
        if (result != null && !result.Canceled)
        {
            if (result.Data is CreateWebhookDialog.CreateWebhookRequest newWebhook)
            {
                await SaveWebhook(newWebhook);
            }
        }
    }

    /// <summary>
    /// Posts the dialog's request as JSON; only a success status triggers the reload, so a failed
    /// create leaves the table as it was.
    /// </summary>
    private async Task SaveWebhook(CreateWebhookDialog.CreateWebhookRequest newWebhook)
    {
        try
        {
            var authState = await AuthenticationStateTask;
            var token = authState.User.FindFirst("FendaVioToken")?.Value;
            var client = HttpClientFactory.CreateClient("workflow");

            if (!string.IsNullOrEmpty(token))
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }

            var response = await client.PostAsJsonAsync("api/webhooks", newWebhook);
            if (response.IsSuccessStatusCode)
            {
                Snackbar.Add(Loc["Webhooks_CreateSuccess"], Severity.Success);
                // Reloads the whole list from the server instead of adding the item locally, so
                // the table shows the subscription as the server returns it.
                await LoadData();
            }
            else
            {
                Snackbar.Add(Loc["Webhooks_CreateFailed"], Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"{Loc["Webhooks_ErrorPrefix"]}{ex.Message}", Severity.Error);
        }
    }

    private async Task DeleteWebhook(WebhookSubscriptionDto webhook)
    {
        // ShowMessageBoxAsync returns a nullable bool; only an explicit true from the delete
        // button continues, and cancel (false) or dismissal (null) skips the request. The body
        // text is a format string that receives the webhook name.
        var confirm = await DialogService.ShowMessageBoxAsync(
            Loc["Webhooks_DeleteDialogTitle"],
            string.Format(Loc["Webhooks_DeleteDialogBody"], webhook.Name),
            Loc["Webhooks_BtnDelete"],
            cancelText: Loc["Webhooks_BtnCancel"],
            options: new DialogOptions { CloseButton = false, MaxWidth = MaxWidth.ExtraSmall });

        if (confirm == true)
        {
            try
            {
                var authState = await AuthenticationStateTask;
                var token = authState.User.FindFirst("FendaVioToken")?.Value;
                var client = HttpClientFactory.CreateClient("workflow");

                if (!string.IsNullOrEmpty(token))
                {
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                }

                // The subscription Id is formatted into the path, giving api/webhooks/ followed by
                // the Guid.
                var response = await client.DeleteAsync($"api/webhooks/{webhook.Id}");
                if (response.IsSuccessStatusCode)
                {
                    Snackbar.Add(Loc["Webhooks_DeleteSuccess"], Severity.Success);
                    await LoadData();
                }
                else
                {
                    Snackbar.Add(Loc["Webhooks_DeleteFailed"], Severity.Error);
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add($"{Loc["Webhooks_ErrorPrefix"]}{ex.Message}", Severity.Error);
            }
        }
    }

    /// <summary>
    /// Posts to the test endpoint for this subscription with no request body and reports the status
    /// in a snackbar; the list is not reloaded.
    /// </summary>
    private async Task TestWebhook(WebhookSubscriptionDto webhook)
    {
        try
        {
            var authState = await AuthenticationStateTask;
            var token = authState.User.FindFirst("FendaVioToken")?.Value;
            var client = HttpClientFactory.CreateClient("workflow");

            if (!string.IsNullOrEmpty(token))
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }

            var response = await client.PostAsync($"api/webhooks/test/{webhook.Id}", null);
            if (response.IsSuccessStatusCode)
            {
                // The success text is a format string that receives the webhook name.
                Snackbar.Add(string.Format(Loc["Webhooks_TestSuccess"], webhook.Name), Severity.Success);
            }
            else
            {
                Snackbar.Add(Loc["Webhooks_TestFailed"], Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"{Loc["Webhooks_ErrorPrefix"]}{ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Shape of each item returned by api/webhooks; the string and list properties default to
    /// empty, so fields missing from the JSON don't leave nulls for the row renderer.
    /// </summary>
    public class WebhookSubscriptionDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public string Url { get; set; } = "";
        /// <summary>
        /// Subscribed event names; a "*" entry makes the Events cell show the all-events badge.
        /// </summary>
        public List<string> Events { get; set; } = new();
        public bool IsActive { get; set; }
        public string CreatedBy { get; set; } = "";
    }
}
