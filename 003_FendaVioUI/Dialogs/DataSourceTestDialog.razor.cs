/*
 * Renders a MudBlazor dialog that runs one data source on the server and shows the response.
 * BuildRenderTree fills the dialog's title, content and action slots with three render methods.
 * The run button calls RunTest, which posts an empty argument map to the execute endpoint through
 * the "account" named client. RunTest writes _testResult and _isTesting, and RenderContent reads
 * both: they switch the button between its idle and spinning states, and the result block appears
 * only when the text is non-empty. The close buttons in the header and footer both cancel the
 * dialog.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using MudBlazor;
using FendaVio.Shared.Models;
using FendaVio.Shared.Resources;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace FendaVio.UI.Dialogs
{
    [Authorize]
    public class DataSourceTestDialog : ComponentBase
    {
        /// <summary>
        /// Supplied by the dialog provider as a cascading value. Cancel calls through it, so the
        /// component only works when opened as a MudBlazor dialog.
        /// </summary>
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
        /// <summary>
        /// May be null. The title then shows only the localized label, and RunTest returns without
        /// sending anything.
        /// </summary>
        [Parameter] public DataSourceDefinition? DataSource { get; set; }

        [Inject] private System.Net.Http.IHttpClientFactory ClientFactory { get; set; } = default!;
        [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;

        /// <summary>
        /// Holds a status message, pretty-printed JSON, the raw body or error text. An empty string
        /// hides the result panel.
        /// </summary>
        private string _testResult = "";
        /// <summary>
        /// While true, the run button is rendered disabled and shows a spinner with the "running"
        /// label.
        /// </summary>
        private bool _isTesting = false;

        /// <summary>
        /// Each slot is a method cast to RenderFragment. The hard-coded sequence numbers let the
        /// renderer match nodes between renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddComponentParameter(1, "Class", "rounded-3xl overflow-hidden border border-outline-variant/10 shadow-2xl bg-surface-container-low dark:bg-[#121212] max-w-lg");
            builder.AddAttribute(2, "TitleContent", (RenderFragment)RenderTitle);
            builder.AddAttribute(3, "DialogContent", (RenderFragment)RenderContent);
            builder.AddAttribute(4, "DialogActions", (RenderFragment)RenderActions);
            builder.CloseComponent();
        }

        private void RenderTitle(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "px-6 py-5 border-b border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a] flex items-center justify-between");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "flex items-center gap-2.5");
            builder.AddMarkupContent(4, "<span class=\"material-symbols-outlined text-primary text-[20px]\">database_lock</span>");
            builder.OpenElement(5, "h2");
            builder.AddAttribute(6, "class", "font-headline text-sm font-bold text-on-surface uppercase tracking-wider");
            builder.AddContent(7, Loc["DsTestDlg_Title"].ToString());
            builder.AddContent(8, " ");
            // A null name adds no text, so the heading ends with the trailing space.
            builder.AddContent(9, DataSource?.Name);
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
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "p-6 space-y-4");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "flex items-center");
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "type", "button");
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunTest));
            builder.AddAttribute(7, "disabled", _isTesting);
            builder.AddAttribute(8, "class", "px-5 py-2.5 bg-success text-white hover:brightness-110 active:scale-95 rounded-xl text-xs font-bold shadow-md hover:shadow-lg transition-all duration-300 flex items-center gap-2 hover:scale-[1.02]");
            // The two branches use separate sequence numbers (9–11 and 12–14), so the renderer
            // treats a state switch as replaced content.
            if (_isTesting)
            {
                builder.AddMarkupContent(9, "<div class=\"w-4 h-4 border-2 border-white border-t-transparent rounded-full animate-spin\"></div>");
                builder.OpenElement(10, "span");
                builder.AddContent(11, Loc["DsTestDlg_BtnRunning"].ToString());
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(12, "<span class=\"material-symbols-outlined text-[18px]\">play_arrow</span>");
                builder.OpenElement(13, "span");
                builder.AddContent(14, Loc["DsTestDlg_BtnRun"].ToString());
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Nothing is shown until RunTest sets text. The "sending" message also counts as text,
            // so the panel appears as soon as a run starts.
            if (!string.IsNullOrEmpty(_testResult))
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "space-y-2");
                builder.OpenElement(17, "h4");
                builder.AddAttribute(18, "class", "text-xs font-bold uppercase tracking-wider text-on-surface-variant");
                builder.AddContent(19, Loc["DsTestDlg_ResultLbl"].ToString());
                builder.CloseElement();
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "p-4 bg-surface-container-lowest dark:bg-[#1a1a1a] rounded-2xl border border-outline-variant/10 shadow-inner max-h-[300px] overflow-auto");
                builder.OpenElement(22, "pre");
                builder.AddAttribute(23, "class", "text-[11px] font-mono text-on-surface dark:text-[#c4f55a] overflow-x-auto whitespace-pre-wrap");
                builder.AddContent(24, _testResult);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        private void RenderActions(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "w-full px-6 py-4.5 border-t border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a] flex justify-end gap-3.5 items-center");
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "type", "button");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddAttribute(5, "class", "px-5 py-2.5 rounded-xl border border-outline-variant/10 text-on-surface-variant hover:text-on-surface hover:bg-surface-container-high dark:hover:bg-[#2c2c2c] text-xs font-bold transition-all duration-300 hover:scale-[1.02] active:scale-95");
            builder.AddContent(6, Loc["DsTestDlg_BtnClose"].ToString());
            builder.CloseElement();
            builder.CloseElement();
        }

        private void Cancel() => MudDialog.Cancel();

        /// <summary>
        /// The "sending" text is set before the first await, so Blazor's render at that await shows
        /// it with the spinner. The render after the handler completes shows the final text. A null
        /// DataSource leaves the state untouched.
        /// </summary>
        private async Task RunTest()
        {
            if (DataSource == null) return;
            _isTesting = true;
            _testResult = Loc["DsTestDlg_SendingReq"].ToString();
            try
            {
                var httpClient = ClientFactory.CreateClient("account");
                // The empty dictionary serializes to {}, so the data source runs with no
                // arguments.
                var response = await httpClient.PostAsJsonAsync($"/api/datasources/execute/{DataSource.Id}", new Dictionary<string, object>());
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    try
                    {
                        // Parsing and re-serializing with WriteIndented pretty-prints the body;
                        // {"a":1} becomes a multi-line block. A body that is not JSON makes Parse
                        // throw, and the inner catch shows it unchanged.
                        using var jsonDoc = System.Text.Json.JsonDocument.Parse(json);
                        _testResult = System.Text.Json.JsonSerializer.Serialize(jsonDoc, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                    }
                    catch { _testResult = json; }
                }
                else
                {
                    // The error text is the localized prefix, the status code name (for example
                    // NotFound), a newline and the response body.
                    _testResult = $"{Loc["DsTestDlg_ErrorCode"]} {response.StatusCode}\n{await response.Content.ReadAsStringAsync()}";
                }
            }
            catch (Exception ex)
            {
                // Transport and other exceptions become visible text instead of escaping the click
                // handler.
                _testResult = Loc["DsTestDlg_Exception"] + " " + ex.Message;
            }
            finally
            {
                // Runs after every outcome, so the button is enabled again even after an
                // exception.
                _isTesting = false;
            }
        }
    }
}
