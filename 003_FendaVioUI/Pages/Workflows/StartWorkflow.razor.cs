/*
 * Lets a signed-in user start a workflow: it fetches a definition by the route's id, reads its
 * graph JSON to work out which form or forms the initiator fills, then validates the entered
 * values and posts them to create an instance. OnParametersSetAsync runs LoadDefinition on each
 * parameter change, which empties and refills _flowForms and _inputData. Those two collections are
 * the shared state that SubmitForm later walks and sends. Forms are taken from, in order of
 * preference, the start node's InitiatorFormIds list, the first link out of the start node, and
 * graph-level FormFields. ConfirmNavigation asks before leaving while _isDirty is set.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.Localization;
using MudBlazor;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;
using FendaVio.Shared.Resources;
using FendaVio.UI.Components.Workflow;
using System.Net.Http.Json;
using System.Text.Json;

namespace FendaVio.UI.Pages.Workflows
{
    [Authorize]
    [Route("/applications/{DefinitionId:guid}")]
    public partial class StartWorkflow : ComponentBase
    {
        [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
        [Inject] private IDialogService DialogService { get; set; } = default!;
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        /// <summary>
        /// Both the load and the submit ask this factory for the client named "workflow", so the
        /// base address and handlers come from that registration.
        /// </summary>
        [Inject] private IHttpClientFactory ClientFactory { get; set; } = default!;

        /// <summary>
        /// Bound from the route's guid segment; a value that does not parse as a guid never reaches
        /// this page.
        /// </summary>
        [Parameter] public Guid DefinitionId { get; set; }

        /// <summary>
        /// Starts true so the first render, before LoadDefinition finishes, is treated as loading.
        /// </summary>
        private bool _isLoading = true;
        private bool _isSubmitting;
        private WorkflowDefinitionDto _definition = default!;
        private string _definitionName = "";
        private string _definitionDescription = "";
        /// <summary>
        /// One entry per form to show, holding its title, its field definitions, the view id read
        /// from the start node (shared by every form) and its optional view list.
        /// </summary>
        private List<(string FormName, List<FormField> Fields, string DefaultViewId, List<FormView> Views)> _flowForms = new();

        /// <summary>
        /// Keyed by field name across all forms, so two forms with a field of the same name share
        /// one value; this same dictionary is sent as the request's Inputs.
        /// </summary>
        private Dictionary<string, object> _inputData = new();
        /// <summary>
        /// SubmitForm calls SaveSignatures on every entry before validating.
        /// </summary>
        private List<FormRenderer> _formRenderers = new();
        /// <summary>
        /// Read by ConfirmNavigation and cleared after a successful submit so the redirect home is
        /// not blocked.
        /// </summary>
        private bool _isDirty = false;

        protected override async Task OnParametersSetAsync()
        {
            // Reloading on every parameter set means moving between two definition ids on the same
            // component instance rebuilds all form state.
            await LoadDefinition();
        }

        private async Task LoadDefinition()
        {
            _isLoading = true;
            // Clearing first keeps forms and values from a previous definition from mixing with
            // the new one.
            _formRenderers.Clear();
            _flowForms.Clear();
            _inputData.Clear();
            try
            {
                var client = ClientFactory.CreateClient("workflow");
                var def = await client.GetFromJsonAsync<WorkflowDefinitionDto>($"/api/workflow-definitions/{DefinitionId}");
                // A null response leaves _definition null; the check below then skips parsing, and
                // the page shows no forms.
                _definition = def!;

                if (_definition != null)
                {
                    _definitionName = _definition.Name;
                    // A null description falls back to a localized default text; an empty string
                    // is kept as is.
                    _definitionDescription = _definition.Description ?? Loc["StartWorkflow_DefaultDesc"];

                    if (!string.IsNullOrEmpty(_definition.DefinitionJson))
                    {
                        try
                        {
                            // Case-insensitive matching lets graph JSON with camelCase or
                            // PascalCase property names bind to GraphData.
                            var graph = JsonSerializer.Deserialize<GraphData>(_definition.DefinitionJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                            if (graph?.Nodes != null)
                            {
                                // Takes the first node in list order whose Type is "Start" or
                                // whose title contains "Start" (case-sensitive), so a node titled
                                // "Restart" would also match if it comes first.
                                var startNode = graph.Nodes.FirstOrDefault(n =>
                                    n.Type == "Start" ||
                                    (n.Title != null && n.Title.Contains("Start"))
                                );

                                if (startNode != null)
                                {
                                    string? defaultViewId = null;
                                    if (startNode.Properties != null && startNode.Properties.ContainsKey("FormViewId"))
                                    {
                                        // This view id is attached to every form added below,
                                        // whichever branch adds it.
                                        defaultViewId = startNode.Properties["FormViewId"]?.ToString();
                                    }

                                    bool multiFormLoaded = false;
                                    if (startNode.Properties != null && startNode.Properties.ContainsKey("InitiatorFormIds"))
                                    {
                                        try
                                        {
                                            // The property holds a JSON array as text, e.g.
                                            // "[\"a\",\"b\"]", which is deserialized into node
                                            // ids.
                                            var fIdsRaw = startNode.Properties["InitiatorFormIds"].ToString();
                                            if (!string.IsNullOrEmpty(fIdsRaw))
                                            {
                                                var formIds = JsonSerializer.Deserialize<List<string>>(fIdsRaw);
                                                if (formIds != null && formIds.Any())
                                                {
                                                    foreach (var fid in formIds)
                                                    {
                                                        // Ids with no matching node, or whose node lacks
                                                        // FormFields, are skipped without error, so
                                                        // "[\"a\",\"missing\"]" yields only form a.
                                                        var fNode = graph.Nodes.FirstOrDefault(n => n.Id == fid);
                                                        if (fNode != null && fNode.Properties != null && fNode.Properties.ContainsKey("FormFields"))
                                                        {
                                                            var ffJson = fNode.Properties["FormFields"].ToString();
                                                            if (!string.IsNullOrEmpty(ffJson))
                                                            {
                                                                var fFields = JsonSerializer.Deserialize<List<FormField>>(ffJson);
                                                                List<FormView>? fViews = null;
                                                                if (fNode.Properties.ContainsKey("FormViews"))
                                                                {
                                                                    var fViewsRaw = fNode.Properties["FormViews"]?.ToString();
                                                                    if (!string.IsNullOrEmpty(fViewsRaw))
                                                                    {
                                                                        fViews = JsonSerializer.Deserialize<List<FormView>>(fViewsRaw);
                                                                    }
                                                                }
                                                                if (fFields != null)
                                                                {
                                                                    _flowForms.Add((fNode.Title ?? Loc["StartWorkflow_DefaultFormTitle"], fFields, defaultViewId, fViews));
                                                                }
                                                            }
                                                        }
                                                    }
                                                    // Set once the id list is non-empty, even if no form
                                                    // was actually added; the graph-level FormFields
                                                    // fallback further down still catches that empty
                                                    // case.
                                                    multiFormLoaded = true;
                                                }
                                            }
                                        }
                                        catch (Exception mex)
                                        {
                                            // A bad id list is only logged to the console; the
                                            // single-linked-form path below then runs because
                                            // multiFormLoaded is still false.
                                            Console.WriteLine("Multi-form load error: " + mex.Message);
                                        }
                                    }

                                    // Fallback: the first link leaving the start node is followed,
                                    // and its target is used only if it is a node of type Form
                                    // that carries FormFields.
                                    if (!multiFormLoaded)
                                    {
                                        // Tìm node Form kết nối từ Start
                                        var link = graph.Links?.FirstOrDefault(l => l.SourceId == startNode.Id);
                                        if (link != null)
                                        {
                                            var formNode = graph.Nodes.FirstOrDefault(n => n.Id == link.TargetId);
                                            if (formNode != null && formNode.Type == "Form" && formNode.Properties != null && formNode.Properties.ContainsKey("FormFields"))
                                            {
                                                try
                                                {
                                                    var ffJson = formNode.Properties["FormFields"].ToString();
                                                    if (!string.IsNullOrEmpty(ffJson))
                                                    {
                                                        var fFields = JsonSerializer.Deserialize<List<FormField>>(ffJson);
                                                        List<FormView>? fViews = null;
                                                        if (formNode.Properties != null && formNode.Properties.ContainsKey("FormViews"))
                                                        {
                                                            var fViewsRaw = formNode.Properties["FormViews"]?.ToString();
                                                            if (!string.IsNullOrEmpty(fViewsRaw))
                                                            {
                                                                fViews = JsonSerializer.Deserialize<List<FormView>>(fViewsRaw);
                                                            }
                                                        }
                                                        if (fFields != null)
                                                        {
                                                            _flowForms.Add((formNode.Title ?? Loc["StartWorkflow_DefaultFormTitle"], fFields, defaultViewId, fViews));
                                                            multiFormLoaded = true;
                                                        }
                                                    }
                                                }
                                                catch { }
                                            }
                                        }
                                    }
                                }
                            }

                            // Last fallback, used when neither start-node path produced a form:
                            // the graph's own FormFields become one form with no view id and no
                            // views.
                            if (!_flowForms.Any())
                            {
                                if (graph?.FormFields != null && graph.FormFields.Any())
                                {
                                    _flowForms.Add((Loc["StartWorkflow_DefaultFormTitle"], graph.FormFields, null, null));
                                }
                            }

                            // Khởi tạo giá trị mặc định
                            foreach (var form in _flowForms)
                            {
                                // Seeds each field's non-empty DefaultValue; when two forms share
                                // a field name, the later form's default wins.
                                foreach (var f in form.Fields)
                                {
                                    if (!string.IsNullOrEmpty(f.DefaultValue))
                                    {
                                        _inputData[f.Name] = f.DefaultValue;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Parse failures are logged to the console only; whatever forms were
                            // added before the exception stay on the page.
                            Console.WriteLine("JSON parse error: " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the HTTP fetch surface to the user; the message is inserted into the
                // localized format string.
                Snackbar.Add(string.Format(Loc["StartWorkflow_LoadError"], ex.Message), Severity.Error);
            }
            finally
            {
                // Runs on both success and failure, so the loading state always ends.
                _isLoading = false;
            }
        }

        private async Task SubmitForm()
        {
            foreach (var renderer in _formRenderers)
            {
                // Signatures are saved into the shared values first so that required signature
                // fields are seen as filled during validation.
                await renderer.SaveSignatures();
            }

            // ==========================================
            // KIỂM TRA RÀNG BUỘC (VALIDATION)
            // ==========================================
            var errors = new List<string>();
            foreach (var form in _flowForms)
            {
                foreach (var f in form.Fields)
                {
                    // Fields hidden by their VisibleWhen rule are meant to be skipped;
                    // IsVisibleWhen currently returns true for every field.
                    if (!IsVisibleWhen(f, _inputData)) continue;

                    _inputData.TryGetValue(f.Name, out var val);
                    string valStr = val?.ToString() ?? "";

                    // 1. Bắt buộc nhập
                    if (f.IsRequired && (val == null || string.IsNullOrWhiteSpace(valStr)))
                    {
                        errors.Add(string.Format(Loc["StartWorkflow_Err_Required"], form.FormName, f.Label ?? f.Name));
                        continue;
                    }

                    // Empty optional values skip every other check, so an empty optional field
                    // with MinLength 3 passes.
                    if (string.IsNullOrEmpty(valStr)) continue;

                    // 2. Ràng buộc Text/TextArea
                    if (f.Type == "Text" || f.Type == "TextArea")
                    {
                        // Lengths are counted on the value's string form, e.g. "ab" against
                        // MinLength 3 adds a min-length error.
                        if (f.MinLength.HasValue && valStr.Length < f.MinLength.Value)
                            errors.Add(string.Format(Loc["StartWorkflow_Err_MinLen"], form.FormName, f.Label ?? f.Name, f.MinLength.Value));

                        if (f.MaxLength.HasValue && valStr.Length > f.MaxLength.Value)
                            errors.Add(string.Format(Loc["StartWorkflow_Err_MaxLen"], form.FormName, f.Label ?? f.Name, f.MaxLength.Value));

                        if (!string.IsNullOrEmpty(f.Pattern))
                        {
                            try
                            {
                                // A pattern that is not a valid regex throws, and the empty catch
                                // lets the field pass this check.
                                if (!System.Text.RegularExpressions.Regex.IsMatch(valStr, f.Pattern))
                                    errors.Add(string.Format(Loc["StartWorkflow_Err_Pattern"], form.FormName, f.Label ?? f.Name));
                            }
                            catch { }
                        }
                    }
                    // 3. Ràng buộc Số (Number)
                    else if (f.Type == "Number" && double.TryParse(valStr, out double numVal))
                    {
                        if (f.MinValue.HasValue && numVal < f.MinValue.Value)
                            errors.Add(string.Format(Loc["StartWorkflow_Err_MinVal"], form.FormName, f.Label ?? f.Name, f.MinValue.Value));

                        if (f.MaxValue.HasValue && numVal > f.MaxValue.Value)
                            errors.Add(string.Format(Loc["StartWorkflow_Err_MaxVal"], form.FormName, f.Label ?? f.Name, f.MaxValue.Value));
                    }
                }
            }

            if (errors.Any())
            {
                // Each message is HTML-encoded before joining, because the result is rendered as
                // raw markup; the first bullet is added in the template, so errors e1 and e2
                // become "• e1<br/>• e2".
                var msg = string.Join($"<br/>• ", errors.Select(System.Net.WebUtility.HtmlEncode));
                await DialogService.ShowMessageBoxAsync(
                    Loc["StartWorkflow_ValErrTitle"],
                    (MarkupString)$"{Loc["StartWorkflow_ValErrMsg"]}<br/><br/><div style='color: var(--mud-palette-error); font-size: 13px; line-height: 1.6;'>• {msg}</div>",
                    Loc["Btn_Ok"]);
                // Any error stops the submit before a request is sent.
                return;
            }

            // Set only after validation passes, so a failed validation never shows the submitting
            // state.
            _isSubmitting = true;
            try
            {
                var client = ClientFactory.CreateClient("workflow");

                var request = new StartWorkflowRequest
                {
                    DefinitionId = DefinitionId,
                    Inputs = _inputData
                };

                // The whole input dictionary is posted, including values entered for fields that
                // were not validated.
                var response = await client.PostAsJsonAsync("/api/workflow-instances", request);

                if (response.IsSuccessStatusCode)
                {
                    _isDirty = false; // Đặt lại cờ trước khi điều hướng để không bị kích hoạt NavigationLock
                    Snackbar.Add(Loc["StartWorkflow_Success"], Severity.Success);
                    Navigation.NavigateTo("/");
                }
                else
                {
                    var error = await response.Content.ReadAsStringAsync();
                    // A non-success response shows the raw response body inside the localized
                    // message.
                    Snackbar.Add(string.Format(Loc["StartWorkflow_StartErrorMsg"], error), Severity.Error);
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add(string.Format(Loc["Common_ErrorOccurred"], ex.Message), Severity.Error);
            }
            finally
            {
                // Cleared in every case, so the submit control becomes usable again after an
                // error.
                _isSubmitting = false;
            }
        }

        private bool IsVisibleWhen(FormField field, Dictionary<string, object> data)
        {
            if (string.IsNullOrEmpty(field.VisibleWhen)) return true;
            // Hiện tại mặc định hiển thị tất cả
            return true;
        }

        private async Task ConfirmNavigation(LocationChangingContext context)
        {
            if (!_isDirty) return; // saved: the lock is still registered until the next render
            // Shown only while there are unsaved values; the user picks leave or stay.
            var result = await DialogService.ShowMessageBoxAsync(
                Loc["StartWorkflow_UnsavedTitle"],
                Loc["StartWorkflow_UnsavedConfirm"],
                yesText: Loc["Btn_YesLeave"],
                cancelText: Loc["Btn_NoStay"]);

            // A dismissed dialog gives null, which GetValueOrDefault treats as false, so only an
            // explicit yes allows navigation.
            if (!result.GetValueOrDefault())
            {
                context.PreventNavigation();
            }
        }
    }
}
