/*
 * Shows one workflow user task, found by the route's TaskId, and lets the user finish it.
 * OnInitializedAsync reads the user's email and roles, then LoadData fetches the task and its
 * workflow instance and rebuilds the task's forms from the instance's graph definition into
 * _flowForms. The form values sit in _contextData, which the page edits and then reads for several
 * jobs: validation and submission in CompleteTask, uploaded-file extraction in
 * GetFormUploadedFiles, and the prompt built by SendChatMessage for the AI chat. CompleteTask
 * needs LoadData to have filled both collections, or there is nothing to check or send.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using MudBlazor.Services;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;
using FendaVio.Shared.Resources;
using FendaVio.UI.Components.Workflow;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Security.Claims;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MudBlazor;

namespace FendaVio.UI.Pages.Tasks;

[Authorize]
[Route("/tasks/view/{TaskId:guid}")]
public partial class TaskDetail : ComponentBase
{
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    /// <summary>
    /// Every HTTP call here uses the named client "workflow", so the relative "/api/..." paths
    /// resolve against that client's configured base address.
    /// </summary>
    [Inject] private IHttpClientFactory ClientFactory { get; set; } = default!;
    [Parameter]
    public Guid TaskId { get; set; }

    /// <summary>
    /// Null until the task request succeeds; LoadData only builds forms when it is set.
    /// </summary>
    private UserTaskDto? _task;
    /// <summary>
    /// Holds the workflow instance whose DefinitionJson supplies the graph that the forms are read
    /// from.
    /// </summary>
    private WorkflowInstanceDetailsDto? _instanceDetails;
    /// <summary>
    /// One entry per displayed form: the node title, its fields, the form view id taken from the
    /// current task node, and the view list from the form node. LoadData fills it, and validation,
    /// file extraction and the chat prompt all iterate it.
    /// </summary>
    private List<(string Title, List<FormField> Fields, string? ActiveViewId, List<FormView>? Views)> _flowForms = new();
    /// <summary>
    /// CompleteTask calls SaveSignatures on each entry before submitting, so signatures are stored
    /// in the form data before it is sent.
    /// </summary>
    private List<FormRenderer> _formRenderers = new();
    /// <summary>
    /// Field values keyed by field name. Values deserialized from JSON arrive as JsonElement, while
    /// values written later, such as a copied AI reply, are plain strings, so readers must handle
    /// both.
    /// </summary>
    private Dictionary<string, object>? _contextData;
    private bool _isLoading = true;
    private string _comment = "";
    /// <summary>
    /// Starts as the identity name and is replaced by the email claim when one exists; it goes into
    /// the completion request as UserEmail.
    /// </summary>
    private string _currentUserEmail = "";
    /// <summary>
    /// Every role claim value of the signed-in user, sent with the completion request.
    /// </summary>
    private string[] _userRoles = Array.Empty<string>();
    private List<ChatMessage> _chatMessages = new();
    private string _chatInput = "";
    /// <summary>
    /// Set from the current node's EnableAiAssistant property during LoadData.
    /// </summary>
    private bool _enableAiAssistant = false;
    private bool _isSubmitting = false;
    private bool _isChatLoading = false;
    /// <summary>
    /// Only when this is true does ConfirmNavigation ask before leaving; CompleteTask clears it
    /// after a successful submit.
    /// </summary>
    private bool _isDirty = false;
    /// <summary>
    /// Toggles whether SendChatMessage adds form values to the prompt and attaches uploaded files,
    /// respectively.
    /// </summary>
    private bool _includeFormContext = true;
    private bool _includeFileContext = true;
    /// <summary>
    /// Key in _contextData that CopyLastResponseToField writes to; an empty value makes that method
    /// do nothing.
    /// </summary>
    private string _targetFormField = "";

    /// <summary>
    /// One chat bubble: IsUser tells the user's own messages apart from assistant or error replies.
    /// </summary>
    private class ChatMessage
    {
        public bool IsUser { get; set; }
        public string Content { get; set; } = string.Empty;
    }

    /// <summary>
    /// Shape of an uploaded file stored in form data; GetFormUploadedFiles deserializes it with
    /// case-insensitive property names.
    /// </summary>
    private class LocalUploadedFile
    {
        public long Size { get; set; }
        public string FileName { get; set; } = "";
        public string DataUrl { get; set; } = "";
    }

    /// <summary>
    /// The identity has to be known before LoadData runs, because CompleteTask later sends the
    /// email and roles with the result.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        var user = authState.User;
        // For an unauthenticated user the email stays empty and the roles stay an empty array.
        if (user.Identity?.IsAuthenticated == true)
        {
            _currentUserEmail = user.Identity.Name ?? "";
            // The first claim of type ClaimTypes.Email wins over Identity.Name.
            var emailClaim = user.FindFirst(claim => claim.Type == ClaimTypes.Email);
            if (emailClaim != null)
            {
                _currentUserEmail = emailClaim.Value;
            }
            _userRoles = user.FindAll(claim => claim.Type == ClaimTypes.Role).Select(c => c.Value).ToArray();
        }
        // Awaited here so the first render after initialization already has the task data or the
        // loading error.
        await LoadData();
    }

    /// <summary>
    /// Steps, in order: fetch the task, parse its context data, fetch the instance, deserialize the
    /// graph, find the forms through the Start node, then fall back to graph-level fields and to
    /// the instance context. Any exception that is not caught in an inner block, including a
    /// non-success status from GetFromJsonAsync, ends in the snackbar error, and _isLoading is
    /// cleared in every case.
    /// </summary>
    private async Task LoadData()
    {
        _isLoading = true;
        // Renderers from an earlier load are dropped so that CompleteTask only saves signatures
        // for the forms built now.
        _formRenderers.Clear();
        try
        {
            var http = ClientFactory.CreateClient("workflow");

            // 1. Get Task Details
            _task = await http.GetFromJsonAsync<UserTaskDto>($"/api/user-tasks/{TaskId}");

            // A null task leaves _flowForms empty and _contextData untouched, so the page has no
            // forms to show or validate.
            if (_task != null)
            {
                // 2. Parse Context Data
                if (!string.IsNullOrEmpty(_task.ContextDataJson))
                {
                    try
                    {
                        // Malformed task context JSON is swallowed here, which leaves _contextData
                        // null so the instance context can fill it below.
                        _contextData = JsonSerializer.Deserialize<Dictionary<string, object>>(_task.ContextDataJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    }
                    catch { }
                }

                // 3. Get Instance Details (For Definition)
                _instanceDetails = await http.GetFromJsonAsync<WorkflowInstanceDetailsDto>($"/api/workflow-instances/{_task.WorkflowInstanceId}");

                if (_instanceDetails != null && !string.IsNullOrEmpty(_instanceDetails.DefinitionJson))
                {
                    // Case-insensitive property matching applies to the graph's own property
                    // names. Keys inside the node Properties dictionaries are still matched
                    // exactly, for example "FormViewId".
                    var graph = JsonSerializer.Deserialize<GraphData>(_instanceDetails.DefinitionJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (graph?.Nodes != null)
                    {
                        // Find Start Node
                        var startNode = graph.Nodes.FirstOrDefault(n => n.Type == "Start" || n.Title?.Contains("Start") == true);
                        
                        // The task's NodeId points at the node currently waiting for this user,
                        // and its properties decide the active form view and the AI flag.
                        string? currentNodeId = _task.NodeId;
                        string? activeFormViewId = null;

                        if (!string.IsNullOrEmpty(currentNodeId))
                        {
                            var currentNode = graph.Nodes.FirstOrDefault(n => n.Id == currentNodeId);
                            if (currentNode?.Properties != null)
                            {
                                // The same view id is attached to every form collected below, so
                                // one view setting controls field permissions across all of them.
                                if (currentNode.Properties.ContainsKey("FormViewId"))
                                    activeFormViewId = currentNode.Properties["FormViewId"]?.ToString();

                                // Only the exact lowercase text "true" turns the assistant on; any
                                // other value, or a missing key, leaves it off.
                                if (currentNode.Properties.ContainsKey("EnableAiAssistant"))
                                    _enableAiAssistant = currentNode.Properties["EnableAiAssistant"]?.ToString() == "true";
                            }
                        }

                        if (startNode != null)
                        {
                            // Collect the initiator forms
                            var formsFound = false;
                            // Main path: the Start node lists the ids of its initiator form nodes
                            // as a JSON array of strings.
                            if (startNode.Properties != null && startNode.Properties.ContainsKey("InitiatorFormIds"))
                            {
                                try
                                {
                                    // The property value's ToString must produce JSON text such as
                                    // ["n1","n2"]; an exception from parsing it is swallowed by
                                    // the empty catch below.
                                    var idsJson = startNode.Properties["InitiatorFormIds"].ToString();
                                    if (!string.IsNullOrEmpty(idsJson))
                                    {
                                        var ids = JsonSerializer.Deserialize<List<string>>(idsJson);
                                        // Ids that match no node, or match a node without
                                        // FormFields, are skipped one by one, so the resulting
                                        // forms keep the order of the id list.
                                        if (ids != null && ids.Any())
                                        {
                                            foreach (var fid in ids)
                                            {
                                                var targetNode = graph.Nodes.FirstOrDefault(n => n.Id == fid);
                                                if (targetNode != null && targetNode.Properties != null && targetNode.Properties.ContainsKey("FormFields"))
                                                {
                                                    var fieldsJson = targetNode.Properties["FormFields"].ToString();
                                                    if (!string.IsNullOrEmpty(fieldsJson))
                                                    {
                                                        var fields = JsonSerializer.Deserialize<List<FormField>>(fieldsJson);
                                                        List<FormView>? views = null;
                                                        // FormViews is optional. Without it,
                                                        // GetFieldPermission treats every field as Editable.
                                                        if (targetNode.Properties.ContainsKey("FormViews"))
                                                        {
                                                            var viewsJson = targetNode.Properties["FormViews"]?.ToString();
                                                            if (!string.IsNullOrEmpty(viewsJson))
                                                                views = JsonSerializer.Deserialize<List<FormView>>(viewsJson);
                                                        }
                                                        // A form node is added only when its field JSON
                                                        // deserializes to a list; its title defaults to
                                                        // "Form".
                                                        if (fields != null)
                                                            _flowForms.Add((targetNode.Title ?? "Form", fields, activeFormViewId, views));
                                                    }
                                                }
                                            }
                                            // Set whenever the id list is non-empty, even if none
                                            // of the ids produced a form. In that case the
                                            // Start-link branch is skipped and only the
                                            // graph-level FormFields fallback below can fill
                                            // _flowForms.
                                            formsFound = true;
                                        }
                                    }
                                }
                                catch { }
                            }

                            // Otherwise use the form linked directly from the Start node
                            if (!formsFound && graph.Links != null)
                            {
                                // Second path: the first link leaving the Start node. Its target
                                // counts only if its Type is exactly "Form" and it has FormFields.
                                var link = graph.Links.FirstOrDefault(l => l.SourceId == startNode.Id);
                                if (link != null)
                                {
                                    var targetNode = graph.Nodes.FirstOrDefault(n => n.Id == link.TargetId);
                                    // Unlike the id-list path, this branch also requires the
                                    // target's Type to be "Form".
                                    if (targetNode != null && targetNode.Type == "Form" && targetNode.Properties != null && targetNode.Properties.ContainsKey("FormFields"))
                                    {
                                        try
                                        {
                                            var fieldsJson = targetNode.Properties["FormFields"].ToString();
                                            if (!string.IsNullOrEmpty(fieldsJson))
                                            {
                                                var fields = JsonSerializer.Deserialize<List<FormField>>(fieldsJson);
                                                List<FormView>? views = null;
                                                if (targetNode.Properties != null && targetNode.Properties.ContainsKey("FormViews"))
                                                {
                                                    var viewsJson = targetNode.Properties["FormViews"]?.ToString();
                                                    if (!string.IsNullOrEmpty(viewsJson))
                                                        views = JsonSerializer.Deserialize<List<FormView>>(viewsJson);
                                                }
                                                if (fields != null)
                                                {
                                                    _flowForms.Add((targetNode.Title ?? "Form", fields, activeFormViewId, views));
                                                    formsFound = true;
                                                }
                                            }
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                    }

                    // Fallback only if still empty
                    if (!_flowForms.Any())
                    {
                        // Last resort when neither path produced a form: the graph's top-level
                        // FormFields becomes one form titled "Başvuru Formu", with no active view
                        // and no views, so every field is editable.
                        if (graph?.FormFields != null && graph.FormFields.Any())
                        {
                            _flowForms.Add(("Başvuru Formu", graph.FormFields, null, null));
                        }
                    }

                    // Use the instance context data if the task has none
                    if (_contextData == null && !string.IsNullOrEmpty(_instanceDetails.ContextDataJson))
                    {
                        // This fallback and the empty-dictionary default below only run when the
                        // instance has a definition. This parse has no local try, so malformed
                        // instance JSON goes to the outer catch and its error message.
                        _contextData = JsonSerializer.Deserialize<Dictionary<string, object>>(_instanceDetails.ContextDataJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    }

                    // Guarantees a dictionary after a successful load with a definition, so
                    // CompleteTask validates and later writes have a target.
                    if (_contextData == null) _contextData = new();
                }
            }
        }
        catch (Exception ex)
        {
            // The exception message goes both to the user and to the console; the page stays up
            // with whatever state was set before the failure.
            Snackbar.Add("Veri yüklenirken hata: " + ex.Message, Severity.Error);
            Console.WriteLine($"Load error: {ex.Message}");
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// Saves signatures, validates when the outcome counts as an approval, then posts the
    /// completion. Outcomes "Onay", "Approved" and "Onayla", compared ignoring case, set Approved
    /// to true; any other outcome skips validation completely and is sent with Approved set to
    /// false.
    /// </summary>
    private async Task CompleteTask(string outcome)
    {
        // Save signatures first
        foreach (var renderer in _formRenderers)
        {
            // Runs before the try block and before _isSubmitting is set, so each renderer stores
            // its signature data before the form values are read.
            await renderer.SaveSignatures();
        }

        _isSubmitting = true;
        try
        {
            // Determine if approved based on common outcome names
            bool isApproved = outcome.Equals("Onay", StringComparison.OrdinalIgnoreCase) || 
                              outcome.Equals("Approved", StringComparison.OrdinalIgnoreCase) ||
                              outcome.Equals("Onayla", StringComparison.OrdinalIgnoreCase);

            // GUI Validation: If approved, check required & visible editable fields in active forms
            if (isApproved && _contextData != null)
            {
                // Every error is collected before anything is shown, so the user sees all problems
                // in a single dialog.
                var validationErrors = new List<string>();
                foreach (var form in _flowForms)
                {
                    foreach (var field in form.Fields)
                    {
                        // ReadOnly and Hidden fields are not checked, since the user cannot change
                        // them in this view.
                        var permission = GetFieldPermission(field, form.ActiveViewId, form.Views);
                        if (permission == "ReadOnly" || permission == "Hidden") continue;
                        // Fields for which IsVisibleWhen returns false are skipped as well.
                        if (!IsVisibleWhen(field, _contextData)) continue;

                        // Exact-case key lookup, unlike the case-insensitive scans in
                        // GetFormUploadedFiles and SendChatMessage. A missing key gives null,
                        // which fails the required check.
                        _contextData.TryGetValue(field.Name, out var val);
                        var strVal = val?.ToString() ?? "";

                        // Required check
                        if (field.IsRequired && (val == null || string.IsNullOrWhiteSpace(strVal)))
                        {
                            // Ends this field's checks with continue, so an empty required field
                            // gets one message rather than several.
                            validationErrors.Add($"[{form.Title}] '{field.Label ?? field.Name}' alanı zorunludur.");
                            continue; // No need to check other constraints on null
                        }

                        // Constraint checks (MinLength, MaxLength, Pattern, MinValue, MaxValue)
                        if (!string.IsNullOrEmpty(strVal))
                        {
                            // Length and pattern rules apply only to Text and TextArea. For
                            // example, MinLength 3 with the value "ab" (length 2) adds the "en az
                            // 3 karakter" error.
                            if (field.Type == "Text" || field.Type == "TextArea")
                            {
                                if (field.MinLength.HasValue && strVal.Length < field.MinLength.Value)
                                {
                                    validationErrors.Add($"[{form.Title}] '{field.Label ?? field.Name}' en az {field.MinLength.Value} karakter olmalıdır.");
                                }
                                if (field.MaxLength.HasValue && strVal.Length > field.MaxLength.Value)
                                {
                                    validationErrors.Add($"[{form.Title}] '{field.Label ?? field.Name}' en fazla {field.MaxLength.Value} karakter olmalıdır.");
                                }
                                if (!string.IsNullOrEmpty(field.Pattern))
                                {
                                    try
                                    {
                                        // An invalid Pattern makes Regex.IsMatch throw; the empty
                                        // catch lets the field pass instead of stopping the whole
                                        // validation.
                                        if (!System.Text.RegularExpressions.Regex.IsMatch(strVal, field.Pattern))
                                        {
                                            validationErrors.Add($"[{form.Title}] '{field.Label ?? field.Name}' alanının biçimi geçersizdir.");
                                        }
                                    }
                                    catch { }
                                }
                            }
                            else if (field.Type == "Number")
                            {
                                // Parsed with the current culture; a value that does not parse
                                // skips the MinValue and MaxValue checks. For example, "150"
                                // against MaxValue 100 adds the maximum error.
                                if (double.TryParse(strVal, out var numVal))
                                {
                                    if (field.MinValue.HasValue && numVal < field.MinValue.Value)
                                        validationErrors.Add($"[{form.Title}] '{field.Label ?? field.Name}' değeri minimum {field.MinValue.Value} olmalıdır.");
                                    if (field.MaxValue.HasValue && numVal > field.MaxValue.Value)
                                        validationErrors.Add($"[{form.Title}] '{field.Label ?? field.Name}' değeri maksimum {field.MaxValue.Value} olmalıdır.");
                                }
                            }
                        }
                    }
                }

                if (validationErrors.Any())
                {
                    // Each message is HTML-encoded before joining, because the result is rendered
                    // as a MarkupString, and labels or patterns could otherwise be read as markup.
                    // The first bullet comes from the wrapper text, and each following one from
                    // the "<br/>• " separator.
                    var errorContent = string.Join("<br/>• ", validationErrors.Select(e => System.Net.WebUtility.HtmlEncode(e)));
                    await DialogService.ShowMessageBoxAsync(
                        "Form Doğrulama Hatası",
                        (MarkupString)("Lütfen formu göndermeden önce aşağıdaki hataları düzeltin:<br/><br/><div style='color: var(--mud-palette-error); font-size: 13px; line-height: 1.6;'>• " + errorContent + "</div>"),
                        yesText: "Tamam"
                    );
                    _isSubmitting = false;
                    return;
                }
            }

            // The whole _contextData is sent as Updates, not only changed fields, and an empty
            // comment is replaced by the outcome text.
            var completion = new TaskCompletionRequest
            {
                Approved = isApproved,
                Outcome = outcome,
                Comment = string.IsNullOrEmpty(_comment) ? outcome : _comment,
                UserEmail = _currentUserEmail,
                UserRoles = _userRoles,
                Updates = _contextData // Pass form data as updates
            };

            var http = ClientFactory.CreateClient("workflow");
            // A non-success status does not throw here; it is handled in the else branch.
            var response = await http.PostAsJsonAsync($"/api/user-tasks/{TaskId}/complete", completion);
            
            if (response.IsSuccessStatusCode)
            {
                // Cleared before NavigateTo so that ConfirmNavigation lets the redirect to /tasks
                // go through without asking.
                _isDirty = false;
                Snackbar.Add("Görev tamamlandı: " + outcome, Severity.Success);
                Navigation.NavigateTo("/tasks");
            }
            else
            {
                // The raw response body is shown in the snackbar, and the user stays on the page
                // to try again.
                var error = await response.Content.ReadAsStringAsync();
                Snackbar.Add("İşlem başarısız: " + error, Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add("Hata oluştu: " + ex.Message, Severity.Error);
        }
        finally
        {
            _isSubmitting = false;
        }
    }

    /// <summary>
    /// Maps a task status to utility CSS classes. Only "Pending" and "Completed" have their own
    /// style, and any other value gets the neutral one.
    /// </summary>
    private string GetStatusClass(string status) => status switch
    {
        "Pending" => "bg-warning/10 text-warning border border-warning/20",
        "Completed" => "bg-success/10 text-success border border-success/20",
        _ => "bg-surface-container-highest text-on-surface-variant border border-outline-variant/20"
    };

    /// <summary>
    /// Turkish labels for the two known statuses; any other status is shown unchanged.
    /// </summary>
    private string GetStatusText(string status) => status switch
    {
        "Pending" => "Onay Bekliyor",
        "Completed" => "Tamamlandı",
        _ => status
    };

    /// <summary>
    /// Turns a context value into display text, used in the chat prompt. JSON numbers use the "N2"
    /// format in the current culture, so 1234.5 becomes "1,234.50" under en-US. Arrays show only
    /// their element count, and objects are shown as "{...}".
    /// </summary>
    private string FormatValue(object? value)
    {
        if (value == null) return "-";
        // Values that came from JSON are JsonElement, so they are handled by kind before the plain
        // bool and ToString cases.
        if (value is JsonElement element)
        {
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString() ?? "-",
                JsonValueKind.Number => element.GetDouble().ToString("N2"),
                JsonValueKind.True => "Evet",
                JsonValueKind.False => "Hayır",
                JsonValueKind.Array => $"[{element.GetArrayLength()} öğe]",
                JsonValueKind.Object => "{...}",
                JsonValueKind.Null => "-",
                _ => value.ToString() ?? "-"
            };
        }
        // Booleans written as real bool values get the same Evet/Hayır labels as JSON true and
        // false.
        if (value is bool b) return b ? "Evet" : "Hayır";
        return value.ToString() ?? "-";
    }

    /// <summary>
    /// Looks up the field's permission in the active view. Example: with activeViewId "v1", a view
    /// "v1" listing this field's Id as "ReadOnly" returns "ReadOnly". A missing view id, view list,
    /// matching view or field entry each fall back to "Editable".
    /// </summary>
    private string GetFieldPermission(FormField field, string? activeViewId, List<FormView>? views)
    {
        if (string.IsNullOrEmpty(activeViewId) || views == null) return "Editable";
        var view = views.FirstOrDefault(v => v.Id == activeViewId);
        if (view == null) return "Editable";
        // The match uses the field's Id, not its Name; Name is what keys the values in
        // _contextData.
        var viewField = view.Fields.FirstOrDefault(f => f.FieldId == field.Id);
        return viewField?.Permission ?? "Editable";
    }

    /// <summary>
    /// Collects the Text, TextArea and RichText fields of all forms, in form order. Only "ReadOnly"
    /// excludes a field here, so a field with "Hidden" permission is still included.
    /// </summary>
    private List<FormField> GetEditableFormFields()
    {
        var editableFields = new List<FormField>();
        foreach (var form in _flowForms)
        {
            var textFields = form.Fields.Where(field => (field.Type == "Text" || field.Type == "TextArea" || field.Type == "RichText") && GetFieldPermission(field, form.ActiveViewId, form.Views) != "ReadOnly");
            foreach (var field in textFields)
            {
                editableFields.Add(field);
            }
        }
        return editableFields;
    }

    /// <summary>
    /// Puts an AI reply into the form value named by _targetFormField. The value is stored as a
    /// string, replacing any earlier JsonElement, and StateHasChanged re-renders the form with it.
    /// </summary>
    private void CopyLastResponseToField(string lastResponse)
    {
        if (string.IsNullOrEmpty(_targetFormField) || _contextData == null) return;
        // The key check is exact-case, so a key that differs only in case is added as a second
        // entry.
        if (_contextData.ContainsKey(_targetFormField))
        {
            _contextData[_targetFormField] = lastResponse;
        }
        else
        {
            _contextData.Add(_targetFormField, lastResponse);
        }
        Snackbar.Add("Cevap başarıyla form alanına aktarıldı.", Severity.Success);
        StateHasChanged();
    }

    /// <summary>
    /// Gathers uploaded files from every FileUpload field as label, name, file name, data URL and
    /// size. The stored value can be a JSON array of files, a single file object, or a bare data
    /// URL string. Anything else is skipped, and a value that fails to parse is logged and skipped
    /// without stopping the other fields.
    /// </summary>
    private List<(string FieldLabel, string FieldName, string FileName, string DataUrl, long Size)> GetFormUploadedFiles()
    {
        var files = new List<(string FieldLabel, string FieldName, string FileName, string DataUrl, long Size)>();
        if (_contextData == null) return files;

        foreach (var form in _flowForms)
        {
            var fileFields = form.Fields.Where(f => f.Type == "FileUpload");
            foreach (var field in fileFields)
            {
                // Case-insensitive scan; when there is no match, FirstOrDefault returns a default
                // pair whose Key is null, which the next check rejects.
                var contextEntry = _contextData.FirstOrDefault(k => k.Key.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
                if (contextEntry.Key != null && contextEntry.Value != null)
                {
                    try
                    {
                        var contextStr = "";
                        // All value shapes are first turned into one JSON or data URL string, so
                        // the prefix checks below can decide how to read it.
                        if (contextEntry.Value is JsonElement elem)
                        {
                            if (elem.ValueKind == JsonValueKind.Array || elem.ValueKind == JsonValueKind.Object)
                            {
                                contextStr = elem.GetRawText();
                            }
                            else if (elem.ValueKind == JsonValueKind.String)
                            {
                                contextStr = elem.GetString() ?? "";
                            }
                        }
                        else if (contextEntry.Value is string str)
                        {
                            contextStr = str;
                        }
                        else
                        {
                            contextStr = JsonSerializer.Serialize(contextEntry.Value);
                        }

                        // Trimmed so that leading whitespace does not hide the "[", "{" or "data:"
                        // prefix.
                        contextStr = contextStr.Trim();
                        if (string.IsNullOrEmpty(contextStr)) continue;

                        // Example: [{"fileName":"a.pdf","dataUrl":"data:...","size":10}] adds one
                        // entry for that file under this field's label.
                        if (contextStr.StartsWith("["))
                        {
                            var list = JsonSerializer.Deserialize<List<LocalUploadedFile>>(contextStr, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                            if (list != null)
                            {
                                foreach (var file in list)
                                {
                                    files.Add((field.Label, field.Name, file.FileName, file.DataUrl, file.Size));
                                }
                            }
                        }
                        else if (contextStr.StartsWith("{"))
                        {
                            var file = JsonSerializer.Deserialize<LocalUploadedFile>(contextStr, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                            if (file != null)
                            {
                                files.Add((field.Label, field.Name, file.FileName, file.DataUrl, file.Size));
                            }
                        }
                        else if (contextStr.StartsWith("data:"))
                        {
                            // A bare data URL carries no name or size, so it is listed with the
                            // name "dosya" and size 0.
                            files.Add((field.Label, field.Name, "dosya", contextStr, 0));
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error parsing form file: {ex.Message}");
                    }
                }
            }
        }
        return files;
    }

    private async Task OpenBase64File(string dataUrl)
    {
        // Needs a JavaScript function named openBase64DataUrl on the page. If it is missing or the
        // call fails, the JSException or other error appears in the snackbar.
        try
        {
            // Call a global JS helper to open the data URL
            await JSRuntime.InvokeVoidAsync("openBase64DataUrl", dataUrl);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Dosya açılamadı: " + ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Sends one chat turn to /api/ai/process. The prompt can carry the current form values, and
    /// the request can carry uploaded files as data URLs. Each reply or error is added to
    /// _chatMessages as a non-user message, never shown as a snackbar.
    /// </summary>
    private async Task SendChatMessage()
    {
        // Blank input does nothing, and so does sending again while a reply is pending, so only
        // one request runs at a time.
        if (string.IsNullOrWhiteSpace(_chatInput) || _isChatLoading) return;

        var userMessage = _chatInput;
        _chatMessages.Add(new ChatMessage { IsUser = true, Content = userMessage });
        _chatInput = "";
        _isChatLoading = true;
        // Renders before the request so the user's message appears and the input clears while
        // waiting.
        StateHasChanged();

        try
        {
            var promptBuilder = new System.Text.StringBuilder();

            // Append Form Data Context if toggled
            if (_includeFormContext && _contextData != null && _contextData.Any())
            {
                promptBuilder.AppendLine("--- FORM VERİLERİ ---");
                foreach (var form in _flowForms)
                {
                    promptBuilder.AppendLine($"[{form.Title}]");
                    foreach (var field in form.Fields)
                    {
                        // Case-insensitive scan; a missing key gives a default pair with a null
                        // Key, which is skipped.
                        var fieldValue = _contextData.FirstOrDefault(k => k.Key.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
                        if (fieldValue.Key != null && fieldValue.Value != null)
                        {
                            var valStr = FormatValue(fieldValue.Value);
                            promptBuilder.AppendLine($"- {field.Label} ({field.Name}): {valStr}");
                        }
                    }
                }
                // The "\n" plus AppendLine leaves a blank line between the data block and the
                // question.
                promptBuilder.AppendLine("--------------------\n");
            }

            // Collect Files if toggled
            var fileContexts = new List<AiFileContext>();
            // Attaches every file that GetFormUploadedFiles finds, across all forms, and sends
            // only the file name and data URL.
            if (_includeFileContext)
            {
                var uploadedFiles = GetFormUploadedFiles();
                foreach (var file in uploadedFiles)
                {
                    fileContexts.Add(new AiFileContext
                    {
                        FileName = file.FileName,
                        DataUrl = file.DataUrl
                    });
                }
            }

            var actualPrompt = userMessage;
            // Without a form data block the user's text is sent as is; otherwise it follows the
            // block after a "Soru:" label.
            if (promptBuilder.Length > 0)
            {
                actualPrompt = $"{promptBuilder.ToString()}\nSoru: {userMessage}";
            }

            var http = ClientFactory.CreateClient("workflow");
            // An empty Model string is sent, so the endpoint decides which model to use.
            var req = new AiPromptRequest
            {
                Prompt = actualPrompt,
                Model = "",
                Files = fileContexts
            };

            // Failures are shown in the chat as an "AI Hata:" message with the response body.
            var response = await http.PostAsJsonAsync("/api/ai/process", req);
            if (response.IsSuccessStatusCode)
            {
                var aiResponse = await response.Content.ReadFromJsonAsync<AiPromptResponse>();
                if (aiResponse != null)
                {
                    _chatMessages.Add(new ChatMessage { IsUser = false, Content = aiResponse.Response });
                }
                else
                {
                    _chatMessages.Add(new ChatMessage { IsUser = false, Content = "Yapay zeka servisinden boş yanıt döndü." });
                }
            }
            else
            {
                // Transport exceptions end in the catch below and appear as a "Hata:" message
                // instead.
                var error = await response.Content.ReadAsStringAsync();
                _chatMessages.Add(new ChatMessage { IsUser = false, Content = "AI Hata: " + error });
            }
        }
        catch (Exception ex)
        {
            _chatMessages.Add(new ChatMessage { IsUser = false, Content = "Hata: " + ex.Message });
        }
        finally
        {
            // Runs on success and on failure, so the input unlocks and the new message renders in
            // every case.
            _isChatLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Used by CompleteTask to skip fields that are not shown. A null data dictionary or an empty
    /// VisibleWhen returns true.
    /// </summary>
    private bool IsVisibleWhen(FormField field, Dictionary<string, object>? data)
    {
        if (data == null) return true;
        if (string.IsNullOrEmpty(field.VisibleWhen)) return true;
        return true;
    }

    /// <summary>
    /// Called on a location change; when the page has unsaved edits it asks for confirmation.
    /// </summary>
    private async Task ConfirmNavigation(LocationChangingContext context)
    {
        if (!_isDirty) return; // completed: the lock is still registered until the next render
        var confirmed = await DialogService.ShowMessageBoxAsync(
            "Kaydedilmemiş Değişiklikler",
            "Yaptığınız değişiklikler kaydedilmedi. Formdan çıkmak istediğinize emin misiniz?",
            yesText: "Evet, Çık",
            cancelText: "Hayır, Kal"
        );
        // A closed dialog returns null rather than false, and that also keeps the user on the
        // page.
        if (confirmed != true)
        {
            context.PreventNavigation();
        }
    }
}
