/*
 * Renders a dynamic form from FormField definitions with Blazor's RenderTreeBuilder and MudBlazor
 * components. Values are read from and written to a caller-owned Model dictionary whose entries
 * may be plain CLR values or JsonElement values. On initialization it loads select options and
 * table rows from a data-source endpoint; each render lays out the fields the active view keeps in
 * a grid, and RenderField picks an editor by Type. Edits go through SetValue, SetListValue or the
 * row setters, which write into Model; the first two also raise ModelChanged, and SetValue posts
 * the field's OnChange script to the server, whose reply is merged into Model and into
 * UIProperties, which drive inline styles. Signature fields draw on canvases through window
 * functions installed after the first render, and file uploads are kept as a JSON string of base64
 * data URLs.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using MudBlazor;
using System.Linq;
using System.Net.Http.Json;
using Microsoft.JSInterop;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;
using FendaVio.UI.Services;
using FendaVio.UI.Components.Common;
using Microsoft.Extensions.Localization;
using FendaVio.Shared.Resources;
using System.Text.Json;

namespace FendaVio.UI.Components.Workflow
{
    /// <summary>
    /// Model and Fields are the caller's own objects. Values are written into the passed dictionary
    /// in place, and LoadDynamicOptions refills Options on the passed FormField objects, so the
    /// parent sees these changes even before ModelChanged reaches it.
    /// </summary>
    [Authorize]
    public class FormRenderer : ComponentBase, IDisposable
    {
        /// <summary>
        /// Both the data-source calls in LoadDynamicOptions and the script calls in RunScriptAsync
        /// create the client named "account" from this factory, so that client's base address
        /// decides which server the relative /api paths reach.
        /// </summary>
        [Inject]
        public IHttpClientFactory ClientFactory { get; set; } = default!;
        
        /// <summary>
        /// Drives the signature canvases through window functions that OnAfterRenderAsync defines
        /// on the first render; the other JS calls in this class depend on those definitions
        /// existing.
        /// </summary>
        [Inject]
        public IJSRuntime JSRuntime { get; set; } = default!;

        /// <summary>
        /// Used here only to open an uploaded file's DataUrl from the download button in
        /// RenderFileUploadField.
        /// </summary>
        [Inject]
        public IDeviceService DeviceService { get; set; } = default!;

        /// <summary>
        /// Shows the warning when AddRow refuses a row because the table has reached its MaxRows
        /// limit.
        /// </summary>
        [Inject]
        public ISnackbar Snackbar { get; set; } = default!;
        /// <summary>
        /// Field definitions to render. GetVisibleFieldsInOrder filters and orders them per the
        /// active view, and their Options lists are replaced when a data source answers.
        /// </summary>
        [Parameter] public List<FormField> Fields { get; set; } = new();
        /// <summary>
        /// Form values keyed by field name. Values may be plain CLR values written by this
        /// component (string, double?, bool, DateTime?, List&lt;string&gt;, row lists) or
        /// JsonElement values from deserialized data, which is why the getters below handle both.
        /// </summary>
        [Parameter] public Dictionary<string, object> Model { get; set; } = new();
        /// <summary>
        /// Forces every field read-only regardless of view permission, and also stops
        /// OnAfterRenderAsync from setting up signature canvases.
        /// </summary>
        [Parameter] public bool ReadOnly { get; set; }
        /// <summary>
        /// Raised with the same Model instance after edits. SetValue and SetListValue start it
        /// without awaiting it; RunScriptAsync awaits it.
        /// </summary>
        [Parameter] public EventCallback<Dictionary<string, object>> ModelChanged { get; set; }
        
        /// <summary>
        /// When a list is given, this instance adds itself on initialization and removes itself on
        /// disposal, so the holder of the list can reach every live renderer, for example to call
        /// SaveSignatures.
        /// </summary>
        [Parameter] public List<FormRenderer>? RendererList { get; set; }
        /// <summary>
        /// Id of the entry in Views whose per-field settings apply; an id with no match behaves as
        /// if no view were set.
        /// </summary>
        [Parameter] public string? ActiveViewId { get; set; }
        [Parameter] public List<FormView>? Views { get; set; }

        /// <summary>
        /// Server-supplied styling keyed case-insensitively by field name, each value being a map
        /// from property name to value. RunScriptAsync fills it, each script request sends it back,
        /// and GetDynamicStyle turns it into inline CSS.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> UIProperties = new(StringComparer.OrdinalIgnoreCase);
        private int _scriptRun; // the latest field script run; an older run's answer is stale
        
        /// <summary>
        /// Returns the view whose Id matches ActiveViewId exactly. It returns null when the id is
        /// empty, Views is null or no view matches, and callers then treat every field as visible
        /// and editable.
        /// </summary>
        private FormView? GetActiveView()
        {
            if (string.IsNullOrEmpty(ActiveViewId) || Views == null) return null;
            return Views.FirstOrDefault(v => v.Id == ActiveViewId);
        }
        
        /// <summary>
        /// A field is dropped only when the active view lists it with permission Hidden; fields the
        /// view does not mention stay visible. Sorting uses the view's Order for listed fields and
        /// the field's own Order otherwise, on one scale: with A (Order 1), B (Order 2) and a view
        /// giving B Order 0, the result is B, A.
        /// </summary>
        private List<FormField> GetVisibleFieldsInOrder()
        {
            if (Fields == null) return new List<FormField>();
            var view = GetActiveView();
            if (view == null) return Fields.OrderBy(f => f.Order).ToList();
            return Fields.Where(f => {
                var cfg = view.Fields.FirstOrDefault(vf => vf.FieldId == f.Id);
                return cfg == null || cfg.Permission != "Hidden";
            }).OrderBy(f => {
                var cfg = view.Fields.FirstOrDefault(vf => vf.FieldId == f.Id);
                return cfg?.Order ?? f.Order;
            }).ToList();
        }

        /// <summary>
        /// Returns the view's permission string for the field, or Editable when there is no view or
        /// the view does not list the field. Only Hidden and ReadOnly are acted on elsewhere, so
        /// any other string renders as editable.
        /// </summary>
        private string GetFieldPermission(FormField field)
        {
            var view = GetActiveView();
            if (view == null) return "Editable";
            var cfg = view.Fields.FirstOrDefault(f => f.FieldId == field.Id);
            return cfg?.Permission ?? "Editable";
        }
        
        /// <summary>
        /// Registration happens in the synchronous initializer, so the instance is in RendererList
        /// before the data-source loading in OnInitializedAsync starts awaiting.
        /// </summary>
        protected override void OnInitialized()
        {
            RendererList?.Add(this);
        }

        /// <summary>
        /// Undoes the registration from OnInitialized; with no list given, nothing happens.
        /// </summary>
        public void Dispose()
        {
            RendererList?.Remove(this);
        }
        [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;

        /// <summary>
        /// Blazor renders once when this task first yields and again when it completes, so select
        /// options and table rows loaded here appear on the later render.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadDynamicOptions();
        }
        
        /// <summary>
        /// Runs after every render. The first render installs the canvas helpers, and every render
        /// then walks the Signature fields to attach drawing and reload stored images.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // The script defines four window functions. initSignaturePad sizes the canvas bitmap
            // to its displayed size and wires mouse drawing, then marks the canvas so repeat calls
            // skip it. clearSignature wipes the canvas, and getSignatureData returns it as a PNG
            // data URL, or an empty string when no canvas has the id. loadSignature draws an image
            // URL onto the canvas, also once per canvas.
            if (firstRender)
            {
                // JS for Signature Pads (load once)
                await JSRuntime.InvokeVoidAsync("eval", @"
                window.initSignaturePad = (canvasId) => {
                    var canvas = document.getElementById(canvasId);
                    if(!canvas || canvas.dataset.ready) return; // once per canvas: resizing it wipes the strokes
                    canvas.dataset.ready = '1';
                    // Fix resolution
                    var rect = canvas.getBoundingClientRect();
                    canvas.width = rect.width;
                    canvas.height = rect.height;
                    
                    var ctx = canvas.getContext('2d');
                    var drawing = false;
                    
                    canvas.addEventListener('mousedown', (e) => {
                        drawing = true;
                        ctx.beginPath();
                        var rect = canvas.getBoundingClientRect();
                        ctx.moveTo(e.clientX - rect.left, e.clientY - rect.top);
                    });
                    
                    canvas.addEventListener('mouseup', () => {
                        drawing = false;
                    });
                    
                    canvas.addEventListener('mousemove', (e) => {
                        if (!drawing) return;
                        var rect = canvas.getBoundingClientRect();
                        ctx.lineWidth = 2;
                        ctx.lineCap = 'round';
                        ctx.strokeStyle = '#000';
                        ctx.lineTo(e.clientX - rect.left, e.clientY - rect.top);
                        ctx.stroke();
                    });
                };
                window.clearSignature = (canvasId) => {
                     var canvas = document.getElementById(canvasId);
                     if(!canvas) return;
                     var ctx = canvas.getContext('2d');
                     ctx.clearRect(0, 0, canvas.width, canvas.height);
                };
                window.getSignatureData = (canvasId) => {
                    var canvas = document.getElementById(canvasId);
                    if(!canvas) return '';
                    return canvas.toDataURL();
                };
                
                window.loadSignature = (canvasId, dataUrl) => {
                    var canvas = document.getElementById(canvasId);
                    if(!canvas || canvas.dataset.loaded) return; // once: a reload would wipe newer strokes
                    canvas.dataset.loaded = '1';
                    var ctx = canvas.getContext('2d');
                    var img = new Image();
                    img.onload = function() {
                        ctx.clearRect(0, 0, canvas.width, canvas.height);
                        ctx.drawImage(img, 0, 0);
                    };
                    img.src = dataUrl;
                };
            ");
            }
            
            // Init signature pads on every render; init checks if the canvas exists.
            if (!ReadOnly && Fields != null)
            {
                // Walks all Fields, not only the visible ones, because the JS calls simply return
                // when no canvas carries the id; canvases that the view hides or shows read-only
                // are skipped that way.
                foreach (var field in Fields.Where(f => f.Type == "Signature"))
                {
                    // The id sig_ plus the field name must match the canvas id that
                    // RenderSignatureField writes.
                    await JSRuntime.InvokeVoidAsync("initSignaturePad", $"sig_{field.Name}");
                    
                    // Load existing data if any
                    var val = GetStringValue(field.Name);
                    // A stored value is loaded only when it is longer than 100 characters or
                    // starts with /api/ or http, so a short value of neither kind leaves the
                    // canvas blank. Calls after the first load do nothing because loadSignature
                    // marks the canvas.
                    if (!string.IsNullOrEmpty(val))
                    {
                        // Check if it's Base64 or URL
                        if (val.Length > 100 || val.StartsWith("/api/") || val.StartsWith("http"))
                        {
                             // Assume Base64 or URL
                             await JSRuntime.InvokeVoidAsync("loadSignature", $"sig_{field.Name}", val);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears the drawn strokes and stores an empty string, which SetValue reports through
        /// ModelChanged and any OnChange script. The canvas keeps its loaded mark, so a stored
        /// image is not redrawn on later renders.
        /// </summary>
        private async Task ClearSignature(string fieldName)
        {
            await JSRuntime.InvokeVoidAsync("clearSignature", $"sig_{fieldName}");
            SetValue(fieldName, ""); // Clear model
        }

        /// <summary>
        /// Shape of one entry in a FileUpload field's JSON value. DataUrl holds either an inline
        /// data URL or a link, Size is in bytes, and a Size of 0 shows no size label.
        /// </summary>
        public class UploadedFileDto
        {
            public string FileName { get; set; } = "";
            public long Size { get; set; }
            public string DataUrl { get; set; } = "";
        }

        /// <summary>
        /// Wraps a bare data URL in a single entry with a fixed placeholder name and Size 0; any
        /// other string gives null.
        /// </summary>
        private UploadedFileDto? TryParseSingleFile(string str)
        {
            if (str.StartsWith("data:"))
            {
                return new UploadedFileDto { FileName = "dosya", DataUrl = str };
            }
            return null;
        }

        /// <summary>
        /// Normalises whatever the model holds for the field into a list. JsonElement arrays and
        /// objects are read through their raw text, JSON strings and plain strings are taken as
        /// text, a List&lt;UploadedFileDto&gt; is returned as is, and other objects are serialized
        /// first. The text is then read as an array, as one object or as a bare data URL; anything
        /// else, or any exception, gives an empty list.
        /// </summary>
        private List<UploadedFileDto> GetUploadedFiles(string fieldName)
        {
            object? valObj = null;
            // Exact-key lookup through Model's own comparer, unlike the case-insensitive scan in
            // GetString.
            if (Model != null && Model.TryGetValue(fieldName, out var v))
            {
                valObj = v;
            }

            if (valObj == null) return new List<UploadedFileDto>();
            
            try
            {
                string jsonStr = string.Empty;
                
                if (valObj is JsonElement elem)
                {
                    // An array or object element is re-read from its raw text; a JSON string may
                    // itself hold JSON text or a data URL, and goes through the same parsing.
                    if (elem.ValueKind == JsonValueKind.Array || elem.ValueKind == JsonValueKind.Object)
                    {
                        jsonStr = elem.GetRawText();
                    }
                    else if (elem.ValueKind == JsonValueKind.String)
                    {
                        jsonStr = elem.GetString() ?? string.Empty;
                    }
                }
                else if (valObj is string str)
                {
                    jsonStr = str;
                }
                else if (valObj is List<UploadedFileDto> list)
                {
                    // The stored instance itself is returned, so callers that add or remove
                    // entries change the model value directly.
                    return list;
                }
                else
                {
                    // Other object types are serialized so that a value of any shape still goes
                    // through the text parsing below.
                    jsonStr = JsonSerializer.Serialize(valObj);
                }

                // Trimming lets text with leading whitespace still be recognised as an array or an
                // object.
                jsonStr = jsonStr.Trim();
                if (string.IsNullOrEmpty(jsonStr)) return new List<UploadedFileDto>();

                // Case-insensitive property matching accepts both the PascalCase names that
                // SetUploadedFiles writes and camelCase JSON, so
                // [{"fileName":"a.pdf","size":2048}] yields one entry named a.pdf of 2048 bytes.
                if (jsonStr.StartsWith("["))
                {
                    return JsonSerializer.Deserialize<List<UploadedFileDto>>(jsonStr, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<UploadedFileDto>();
                }
                else if (jsonStr.StartsWith("{"))
                {
                    // A single object counts only when it has a DataUrl or a FileName; an empty
                    // object such as {} gives an empty list.
                    var singleFile = JsonSerializer.Deserialize<UploadedFileDto>(jsonStr, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (singleFile != null && (!string.IsNullOrEmpty(singleFile.DataUrl) || !string.IsNullOrEmpty(singleFile.FileName)))
                    {
                        return new List<UploadedFileDto> { singleFile };
                    }
                }
                else
                {
                    // Single data URL string
                    var single = TryParseSingleFile(jsonStr);
                    if (single != null)
                    {
                        return new List<UploadedFileDto> { single };
                    }
                }
            }
            catch (Exception ex)
            {
                // Parse errors are only written to the console, and the field then renders with no
                // files.
                Console.WriteLine("Error deserializing files: " + ex.Message);
            }
            
            return new List<UploadedFileDto>();
        }

        /// <summary>
        /// Stores the list as a JSON string rather than as the list object, so the value is a
        /// string after any upload or removal and GetUploadedFiles parses it again on each read.
        /// Going through SetValue also raises ModelChanged and the field's OnChange script.
        /// </summary>
        private void SetUploadedFiles(string fieldName, List<UploadedFileDto> files)
        {
            SetValue(fieldName, JsonSerializer.Serialize(files));
        }

        /// <summary>
        /// Reads each picked file fully into memory, base64-encodes it and appends it to the
        /// field's current list, then stores the combined list once. Base64 grows data by a third,
        /// so a 3 MB file adds about 4 MB of text to the model.
        /// </summary>
        private async Task HandleFileUploads(string fieldName, IReadOnlyList<IBrowserFile> files)
        {
            if (files == null || files.Count == 0) return;

            var currentFiles = GetUploadedFiles(fieldName);
            // 10 * 1024 * 1024 = 10,485,760 bytes, the limit passed to OpenReadStream.
            var maxAllowedSize = 10 * 1024 * 1024; // 10MB

            foreach (var file in files)
            {
                try
                {
                    // A file over the limit throws inside this try; the catch below skips that
                    // file and the loop goes on with the rest.
                    using var stream = file.OpenReadStream(maxAllowedSize);
                    using var ms = new MemoryStream();
                    await stream.CopyToAsync(ms);
                    var base64 = Convert.ToBase64String(ms.ToArray());
                    // Built as data:<content type>;base64,<payload>, the same data: prefix that
                    // TryParseSingleFile and the download button look for.
                    var dataUrl = $"data:{file.ContentType};base64,{base64}";
                    
                    currentFiles.Add(new UploadedFileDto
                    {
                        FileName = file.Name,
                        Size = file.Size,
                        DataUrl = dataUrl
                    });
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"File load error ({file.Name}): " + ex.Message);
                }
            }
            
            // Written once after the loop, so one ModelChanged and one script run cover the whole
            // batch; files that failed are simply absent from the list.
            SetUploadedFiles(fieldName, currentFiles);
        }

        /// <summary>
        /// Matches on file name and size rather than object identity, because the entries may be
        /// freshly parsed from the stored JSON; two entries with equal name and size are both
        /// removed.
        /// </summary>
        private void RemoveFile(string fieldName, UploadedFileDto fileToRemove)
        {
            var currentFiles = GetUploadedFiles(fieldName);
            currentFiles.RemoveAll(f => f.FileName == fileToRemove.FileName && f.Size == fileToRemove.Size);
            SetUploadedFiles(fieldName, currentFiles);
        }

        /// <summary>
        /// Copies one canvas into the model when the field's save button is pressed. A data URL of
        /// 100 characters or fewer, or an empty one when the canvas is missing, leaves the stored
        /// value unchanged; errors from the JS call are only logged.
        /// </summary>
        private async Task SaveSignature(string fieldName)
        {
            try
            {
                var dataUrl = await JSRuntime.InvokeAsync<string>("getSignatureData", $"sig_{fieldName}");
                // Save what is on the canvas; a blank canvas cannot be detected cheaply.
                if (!string.IsNullOrEmpty(dataUrl) && dataUrl.Length > 100)
                {
                    SetValue(fieldName, dataUrl);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Signature save error: " + ex.Message);
            }
        }

        /// <summary>
        /// Performs the same capture as SaveSignature for every Signature field, one field after
        /// another; a failure on one field is logged and the rest are still tried. It is public so
        /// code holding this renderer, for example through RendererList, can pull canvas contents
        /// into Model. Fields without a canvas return an empty string and keep their value.
        /// </summary>
        public async Task SaveSignatures()
        {
            if (Fields == null) return;
            var signatureFields = Fields.Where(f => f.Type == "Signature").ToList();
            foreach (var field in signatureFields)
            {
                try
                {
                    var dataUrl = await JSRuntime.InvokeAsync<string>("getSignatureData", $"sig_{field.Name}");
                    if (!string.IsNullOrEmpty(dataUrl) && dataUrl.Length > 100)
                    {
                        SetValue(field.Name, dataUrl);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Signature save error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Appends tagStart, a fixed placeholder word and tagEnd to the end of the field's current
        /// text. With &lt;b&gt; and &lt;/b&gt;, the text gains a bold placeholder at its end, and
        /// SetValue then raises ModelChanged and the OnChange script.
        /// </summary>
        private void AddRichTextTag(string fieldName, string tagStart, string tagEnd)
        {
            var current = GetStringValue(fieldName) ?? "";
            // Insert at end for simplicity
            SetValue(fieldName, current + tagStart + "Metin" + tagEnd);
        }

        /// <summary>
        /// Fetches data-source rows for Select, MultiSelect and Table fields whose DataSource has a
        /// SourceId, one field after another. Each field has its own try, so one failing source
        /// does not stop the others. Selects get their Options replaced, and tables get their rows
        /// written straight into Model without ModelChanged or scripts.
        /// </summary>
        private async Task LoadDynamicOptions()
        {
            if (Fields == null) return;
            var client = ClientFactory.CreateClient("account");
            foreach (var field in Fields)
            {
                if (field.DataSource != null && !string.IsNullOrEmpty(field.DataSource.SourceId) && (field.Type == "Select" || field.Type == "MultiSelect"))
                {
                    try
                    {
                        var parameters = new Dictionary<string, object>();
                        // Each parameter value is first tried as a Model key. With Parameters
                        // {deptId: Department} and Model[Department] = 5, the request sends deptId
                        // = 5, while a missing key sends the literal text Department.
                        foreach (var p in field.DataSource.Parameters)
                        {
                            if (Model.ContainsKey(p.Value))
                                parameters[p.Key] = Model[p.Value];
                            else
                                parameters[p.Key] = p.Value;
                        }
                        
                        // Posts the parameters as JSON to the data-source endpoint; a non-success
                        // status leaves the field's Options as they were.
                        var response = await client.PostAsJsonAsync($"/api/datasources/execute/{field.DataSource.SourceId}", parameters);
                        if (response.IsSuccessStatusCode)
                        {
                            var jsonStr = await response.Content.ReadAsStringAsync();
                            // Every value is copied out as a string before the JsonDocument is
                            // disposed at the end of this block.
                            using var jsonDoc = JsonDocument.Parse(jsonStr);
                            var root = jsonDoc.RootElement;
                            
                            // Only an array root replaces the options, and the list is cleared
                            // first: a successful empty array leaves the select with no choices,
                            // while an object root keeps the old ones.
                            if (root.ValueKind == JsonValueKind.Array)
                            {
                                field.Options ??= new List<SelectOption>();
                                field.Options.Clear();
                                
                                foreach (var element in root.EnumerateArray())
                                {
                                    string val = "";
                                    string label = "";
                                    
                                    // Property names are matched exactly, then case-insensitively,
                                    // through GetProperty. JsonElement.ToString gives the string
                                    // itself for strings and the raw text for numbers, so an id of
                                    // 7 becomes the value "7".
                                    var valProp = GetProperty(element, field.DataSource.ValueField);
                                    if (valProp != null) val = valProp.Value.ToString();
                                    
                                    // Without a label property the value also serves as the label,
                                    // and rows without a value are left out of the options.
                                    var labelProp = GetProperty(element, field.DataSource.LabelField);
                                    if (labelProp != null) label = labelProp.Value.ToString();
                                    else label = val;
                                    
                                    if (!string.IsNullOrEmpty(val))
                                    {
                                        field.Options.Add(new SelectOption { Value = val, Label = label });
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error loading options for field {field.Name}: {ex.Message}");
                    }
                }
                else if (field.Type == "Table" && field.DataSource != null && !string.IsNullOrEmpty(field.DataSource.SourceId))
                {
                    // Uses the same parameter binding and endpoint as the select branch, but here
                    // the array elements become row dictionaries for a Table field.
                    try
                    {
                        var parameters = new Dictionary<string, object>();
                        foreach (var p in field.DataSource.Parameters)
                        {
                            if (Model.ContainsKey(p.Value))
                                parameters[p.Key] = Model[p.Value];
                            else
                                parameters[p.Key] = p.Value;
                        }
                        
                        var response = await client.PostAsJsonAsync($"/api/datasources/execute/{field.DataSource.SourceId}", parameters);
                        if (response.IsSuccessStatusCode)
                        {
                            var jsonStr = await response.Content.ReadAsStringAsync();
                            // Values are converted into CLR objects before the document is
                            // disposed at the end of the block.
                            using var jsonDoc = JsonDocument.Parse(jsonStr);
                            var root = jsonDoc.RootElement;
                            
                            if (root.ValueKind == JsonValueKind.Array)
                            {
                                var rows = new List<Dictionary<string, object>>();
                                foreach (var element in root.EnumerateArray())
                                {
                                    // Only object elements become rows; other elements of the
                                    // array are skipped.
                                    if (element.ValueKind == JsonValueKind.Object)
                                    {
                                        var dict = new Dictionary<string, object>();
                                        foreach (var kv in element.EnumerateObject())
                                        {
                                            // JSON values become plain CLR values: strings,
                                            // doubles for numbers (so 3 becomes 3.0), booleans,
                                            // and raw JSON text for null, arrays and nested
                                            // objects. GetListObjectValue uses the same mapping.
                                            object val = kv.Value.ValueKind switch
                                            {
                                                JsonValueKind.String => kv.Value.GetString() ?? "",
                                                JsonValueKind.Number => kv.Value.GetDouble(),
                                                JsonValueKind.True => true,
                                                JsonValueKind.False => false,
                                                _ => kv.Value.GetRawText()
                                            };
                                            dict[kv.Name] = val;
                                        }
                                        rows.Add(dict);
                                    }
                                }
                                // The list object is stored directly, so later AddRow and
                                // RemoveRow calls edit this same list.
                                if (Model.ContainsKey(field.Name))
                                    Model[field.Name] = rows;
                                else
                                    Model.Add(field.Name, rows);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error loading table data for field {field.Name}: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Tries the exact name first, then a case-insensitive scan of the properties, and an empty
        /// name gives null. The element must be a JSON object, because TryGetProperty throws for
        /// other kinds; in LoadDynamicOptions that exception lands in the field's catch.
        /// </summary>
        internal static JsonElement? GetProperty(JsonElement element, string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName)) return null;
            if (element.TryGetProperty(propertyName, out var prop)) return prop;
            foreach (var p in element.EnumerateObject())
            {
                if (p.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase)) return p.Value;
            }
            return null;
        }

        // Helpers to extract data from dictionary
        private string GetStringValue(string key) => GetString(key); // Alias
        
        /// <summary>
        /// Searches the keys case-insensitively, so Name and name reach the same value; a missing
        /// key or a null value gives an empty string. JSON numbers keep their raw text, so 12.50
        /// stays "12.50" rather than being reformatted.
        /// </summary>
        private string GetString(string key)
        {
            var item = Model.FirstOrDefault(k => k.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault on a dictionary yields a default pair with a null Key when nothing
            // matches, and that null Key is the not-found test here.
            if (item.Key == null) return "";
            
            var val = item.Value;
            if (val == null) return "";
            
            if (val is string s) return s;
            if (val is JsonElement jsonElement)
            {
                return jsonElement.ValueKind switch
                {
                    JsonValueKind.String => jsonElement.GetString() ?? "",
                    JsonValueKind.Number => jsonElement.GetRawText(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    JsonValueKind.Null => "",
                    _ => jsonElement.GetRawText()
                };
            }
            return val.ToString() ?? "";
        }

        /// <summary>
        /// Unlike GetString, the lookup uses an exact key through Model's comparer. Numeric CLR
        /// types are widened to double and JSON numbers are read directly. Strings are parsed with
        /// double.TryParse under the current culture, so which decimal separator is accepted
        /// depends on that culture.
        /// </summary>
        private double? GetNumber(string key)
        {
            if (!Model.ContainsKey(key)) return null;
            var val = Model[key];
            if (val is double d) return d;
            if (val is int i) return i;
            if (val is float f) return f;
            if (val is decimal m) return (double)m;
            if (val is System.Text.Json.JsonElement jp && jp.ValueKind == System.Text.Json.JsonValueKind.Number) return jp.GetDouble();
            if (val is System.Text.Json.JsonElement jpStr && jpStr.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                if (double.TryParse(jpStr.GetString(), out var pVal)) return pVal;
            }
            if (double.TryParse(val?.ToString(), out var result)) return result;
            return null;
        }

        /// <summary>
        /// A stored DateTime is returned as is; otherwise the JSON string or the ToString text is
        /// parsed with DateTime.TryParse under the current culture. A missing key or unparsable
        /// text gives null.
        /// </summary>
        private DateTime? GetDate(string key)
        {
            if (!Model.ContainsKey(key)) return null;
            var val = Model[key];
            if (val is DateTime dt) return dt;
            if (val is System.Text.Json.JsonElement jp && jp.ValueKind == System.Text.Json.JsonValueKind.String && DateTime.TryParse(jp.GetString(), out var pVal)) return pVal;
            if (DateTime.TryParse(val?.ToString(), out var result)) return result;
            return null;
        }

        /// <summary>
        /// Returns the time of day of the stored date, so a value with no time part shows as 00:00;
        /// null when there is no date.
        /// </summary>
        private TimeSpan? GetTime(string key)
        {
            var date = GetDate(key);
            return date?.TimeOfDay;
        }

        /// <summary>
        /// Replaces the day while keeping the stored time, so a value at 14:30 moved to another day
        /// stays at 14:30 on that day. With no stored value the time comes from DateTime.Today,
        /// which is 00:00. Clearing the picker stores null, which drops the time too.
        /// </summary>
        private void UpdateDatePart(string key, DateTime? date)
        {
            var currentVal = GetDate(key) ?? DateTime.Today;
            
            if (date == null) { SetValue(key, null); return; }

            var newVal = new DateTime(date.Value.Year, date.Value.Month, date.Value.Day, currentVal.Hour, currentVal.Minute, currentVal.Second, currentVal.Millisecond, currentVal.Kind);
            SetValue(key, newVal);
        }

        /// <summary>
        /// Replaces the time while keeping the stored day, at whole-second precision, since
        /// milliseconds are not copied. Clearing the picker resets the value to 00:00 on the same
        /// day instead of removing it, and with no stored value the day is today.
        /// </summary>
        private void UpdateTimePart(string key, TimeSpan? time)
        {
             var currentVal = GetDate(key) ?? DateTime.Today;
             
             if (time == null) { SetValue(key, new DateTime(currentVal.Year, currentVal.Month, currentVal.Day, 0, 0, 0, currentVal.Kind)); return; }

             var newVal = new DateTime(currentVal.Year, currentVal.Month, currentVal.Day, time.Value.Hours, time.Value.Minutes, time.Value.Seconds, currentVal.Kind);
             SetValue(key, newVal);
        }

        /// <summary>
        /// Returns true only for a stored bool true or a JSON true. A missing key, a string such as
        /// "true" or any other type reads as false, whereas GetRowBool also parses strings.
        /// </summary>
        private bool GetBool(string key)
        {
            if (!Model.ContainsKey(key)) return false;
            var val = Model[key];
            if (val is bool b) return b;
            if (val is System.Text.Json.JsonElement jp) 
            {
                if (jp.ValueKind == System.Text.Json.JsonValueKind.True) return true;
                if (jp.ValueKind == System.Text.Json.JsonValueKind.False) return false; 
            }
            return false;
        }

        /// <summary>
        /// Central write path for single-value fields. It stores the value under the exact key
        /// given (adding the key if needed, null included) and starts ModelChanged without waiting
        /// for it. It then starts the field's OnChange script, if there is one, found by
        /// case-insensitive field name.
        /// </summary>
        private void SetValue(string key, object? value)
        {
            if (Model.ContainsKey(key))
                Model[key] = value!;
            else
                Model.Add(key, value!);
            
            ModelChanged.InvokeAsync(Model);

            // Execute OnChange script if defined
            var field = Fields.FirstOrDefault(f => f.Name.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (field != null && !string.IsNullOrEmpty(field.OnChangeScript))
            {
                // The task is discarded, so errors surface only through RunScriptAsync's own
                // catch, and SetValue returns before the server answers.
                _ = RunScriptAsync(field.OnChangeScript);
            }
        }

        /// <summary>
        /// Sends the script with the current Model and UIProperties to the scripting endpoint. If
        /// the reply reports success and no newer run has started, it merges the returned values
        /// and UI settings and re-renders. With two quick edits, runs 1 and 2 are in flight; if run
        /// 1 answers after run 2 began, 1 differs from _scriptRun (2) and that answer is ignored.
        /// </summary>
        private async Task RunScriptAsync(string script)
        {
             // The counter is raised before the request, so a run counts as started even if its
             // request later fails.
             var run = ++_scriptRun;
             try
            {
                var client = ClientFactory.CreateClient("account");
                // Include Model AND UIProperties in request
                var response = await client.PostAsJsonAsync("/api/scripting/execute", new ScriptRequest(script, Model, UIProperties));
                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<ScriptResponse>();
                    if (result != null && result.Success && run == _scriptRun)
                    {
                        // Update model with all returned values
                        foreach (var kv in result.Model)
                        {
                            // Writes go straight to Model rather than through SetValue, so values
                            // the script changes do not start further OnChange scripts; keys the
                            // reply omits keep their values.
                            Model[kv.Key] = kv.Value;
                        }
                        
                        // Apply UI changes from backend
                        if (result.UI != null)
                        {
                            foreach (var uiKv in result.UI)
                            {
                                // Each field's property map is replaced as a whole, so a property
                                // left out of a later reply for that field drops out of its style.
                                UIProperties[uiKv.Key] = uiKv.Value;
                            }
                        }
                        
                        // Unlike in SetValue, ModelChanged is awaited here, and StateHasChanged is
                        // dispatched through InvokeAsync so the re-render is queued on the
                        // component's own dispatcher.
                        await ModelChanged.InvokeAsync(Model);
                        await InvokeAsync(StateHasChanged);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed request or an unreadable reply is only written to the console, and
                // nothing has been merged at that point.
                Console.WriteLine($"Error running field script: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns a MultiSelect field's selected values, found by case-insensitive key. A string
        /// collection is copied and a JSON array is read element by element; anything else,
        /// including a single plain string, gives an empty list.
        /// </summary>
        private IReadOnlyCollection<string> GetListValue(string key)
        {
            var item = Model.FirstOrDefault(k => k.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (item.Key == null) return new List<string>();
            
            var val = item.Value;
            if (val is IEnumerable<string> enumerable) return enumerable.ToList();
            if (val is System.Text.Json.JsonElement jp && jp.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                var list = new List<string>();
                foreach(var el in jp.EnumerateArray()) list.Add(el.GetString() ?? "");
                return list;
            }
            return new List<string>();
        }

        /// <summary>
        /// Stores a List&lt;string&gt; copy of the selection and raises ModelChanged without
        /// waiting for it; unlike SetValue, it starts no OnChange script.
        /// </summary>
        private void SetListValue(string key, IReadOnlyCollection<string> value)
        {
             if (Model.ContainsKey(key))
                Model[key] = value.ToList();
            else
                Model.Add(key, value.ToList());
            ModelChanged.InvokeAsync(Model);
        }
        
        /// <summary>
        /// Returns the live row list of a Table field so callers can edit rows in place. A missing
        /// key gets a new empty list added to Model, even during render. A JSON array is converted
        /// once and stored back, so later calls return that same list. Any other stored type yields
        /// a new list that is not stored, so edits to it stay out of Model.
        /// </summary>
        private List<Dictionary<string, object>> GetListObjectValue(string key)
        {
             var item = Model.FirstOrDefault(k => k.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
             if (item.Key == null) 
             {
                 var newList = new List<Dictionary<string, object>>();
                 Model.Add(key, newList);
                 return newList;
             }
             var val = item.Value;
             if (val is List<Dictionary<string, object>> list) return list;
             if (val is System.Text.Json.JsonElement jp && jp.ValueKind == System.Text.Json.JsonValueKind.Array)
             {
                 var newList = new List<Dictionary<string, object>>();
                 foreach (var element in jp.EnumerateArray())
                 {
                     if (element.ValueKind == System.Text.Json.JsonValueKind.Object)
                     {
                        var dict = new Dictionary<string, object>();
                        foreach (var prop in element.EnumerateObject())
                        {
                            // Uses the same value mapping as the table branch of
                            // LoadDynamicOptions: strings, doubles, booleans, and raw JSON text
                            // for everything else.
                            dict[prop.Name] = prop.Value.ValueKind switch
                            {
                                JsonValueKind.String => prop.Value.GetString() ?? "",
                                JsonValueKind.Number => prop.Value.GetDouble(),
                                JsonValueKind.True => true,
                                JsonValueKind.False => false,
                                _ => prop.Value.GetRawText()
                            };
                        }
                        newList.Add(dict);
                     }
                 }
                 // Stored back under the given key, so the converted list, not the JsonElement, is
                 // what later edits and reads share.
                 Model[key] = newList;
                 return newList;
             }
             return new List<Dictionary<string, object>>();
        }

        /// <summary>
        /// Appends a row holding a default for each column: false for Boolean, the integer 0 for
        /// Number and an empty string for other types. The list is edited in place, so no
        /// ModelChanged or OnChange script follows.
        /// </summary>
        private void AddRow(FormField field)
        {
            var rows = GetListObjectValue(field.Name);
            
            // Check MaxRows property
            if (field.Properties.TryGetValue("MaxRows", out var maxStr) && 
                int.TryParse(maxStr, out var max) && 
                max > 0 && rows.Count >= max)
            {
                // Reached when MaxRows parses to a positive limit and the table already has that
                // many rows; with MaxRows 3 and 3 rows, no row is added. A MaxRows that is 0,
                // negative or unparsable sets no limit.
                Snackbar.Add($"Maksimum satır sınırına ulaşıldı ({max} satır).", Severity.Warning);
                return;
            }

            var row = new Dictionary<string, object>();
            if (field.Columns != null)
            {
                foreach (var col in field.Columns)
                {
                    if (col.Type == "Boolean") row[col.Name] = false;
                    else if (col.Type == "Number") row[col.Name] = 0;
                    else row[col.Name] = "";
                }
            }
            rows.Add(row);
        }

        /// <summary>
        /// Removes the row by reference. This works because the rendered rows are the same
        /// dictionary objects held in the model list; a row that is not a dictionary is ignored.
        /// Like AddRow, it raises no ModelChanged.
        /// </summary>
        private void RemoveRow(string key, object row)
        {
             var rows = GetListObjectValue(key);
             if (row is Dictionary<string, object> dict)
             {
                 rows.Remove(dict);
             }
        }
        
        /// <summary>
        /// Shared lookup for the row helpers: it returns null when the row is not a dictionary or
        /// lacks the column, and matches column names with the row dictionary's own comparer.
        /// </summary>
        private object? GetRowValue(object row, string colName)
        {
            if (row is Dictionary<string, object> dict && dict.ContainsKey(colName))
                return dict[colName];
            return null;
        }
        
        /// <summary>
        /// Non-string values go through ToString under the current culture, so a double 2.5 may
        /// show with a comma in some cultures.
        /// </summary>
        private string GetRowString(object row, string colName)
        {
             var val = GetRowValue(row, colName);
             return val?.ToString() ?? "";
        }
        
        /// <summary>
        /// Applies the same conversions as GetNumber to a row cell: numeric types are widened to
        /// double, JSON numbers are read, and strings are parsed under the current culture. A
        /// missing or unparsable cell gives null.
        /// </summary>
        private double? GetRowNumber(object row, string colName)
        {
            var val = GetRowValue(row, colName);
            if (val == null) return null;
            if (val is double d) return d;
            if (val is int i) return i;
            if (val is float f) return f;
            if (val is decimal m) return (double)m;
            if (val is System.Text.Json.JsonElement jp && jp.ValueKind == System.Text.Json.JsonValueKind.Number) return jp.GetDouble();
            if (val is System.Text.Json.JsonElement jpStr && jpStr.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                if (double.TryParse(jpStr.GetString(), out var pVal)) return pVal;
            }
            if (double.TryParse(val.ToString(), out var result)) return result;
            return null;
        }
        
        /// <summary>
        /// Row counterpart of GetDate, including the culture-dependent parsing of strings and null
        /// for a missing or unparsable cell.
        /// </summary>
        private DateTime? GetRowDate(object row, string colName)
        {
            var val = GetRowValue(row, colName);
            if (val == null) return null;
            if (val is DateTime dt) return dt;
            if (val is System.Text.Json.JsonElement jp && jp.ValueKind == System.Text.Json.JsonValueKind.String && DateTime.TryParse(jp.GetString(), out var pVal)) return pVal;
            if (DateTime.TryParse(val.ToString(), out var result)) return result;
            return null;
        }
        
        /// <summary>
        /// Unlike GetBool, this falls back to bool.TryParse on the text, so a stored string "True"
        /// or "false" is honoured, while other text reads as false.
        /// </summary>
        private bool GetRowBool(object row, string colName)
        {
            var val = GetRowValue(row, colName);
            if (val == null) return false;
            if (val is bool b) return b;
            if (val is System.Text.Json.JsonElement jp) 
            {
                if (jp.ValueKind == System.Text.Json.JsonValueKind.True) return true;
                if (jp.ValueKind == System.Text.Json.JsonValueKind.False) return false; 
            }
            if (bool.TryParse(val.ToString(), out var res)) return res;
            return false;
        }

        private TimeSpan? GetRowTime(object row, string colName)
        {
            var date = GetRowDate(row, colName);
            return date?.TimeOfDay;
        }

        /// <summary>
        /// Row version of UpdateDatePart with the same rules: a new day keeps the stored time, a
        /// missing value takes 00:00, and a cleared date stores null.
        /// </summary>
        private void UpdateRowDatePart(object row, string colName, DateTime? date)
        {
            var currentVal = GetRowDate(row, colName) ?? DateTime.Today;
            if (date == null) SetRowValue(row, colName, null);
            else SetRowValue(row, colName, new DateTime(date.Value.Year, date.Value.Month, date.Value.Day, currentVal.Hour, currentVal.Minute, currentVal.Second, currentVal.Millisecond, currentVal.Kind));
        }

        /// <summary>
        /// Row version of UpdateTimePart: a new time keeps the stored day, milliseconds are
        /// dropped, a cleared time resets to 00:00, and a missing value takes today's date.
        /// </summary>
        private void UpdateRowTimePart(object row, string colName, TimeSpan? time)
        {
            var currentVal = GetRowDate(row, colName) ?? DateTime.Today;
            if (time == null) SetRowValue(row, colName, new DateTime(currentVal.Year, currentVal.Month, currentVal.Day, 0, 0, 0, currentVal.Kind));
            else SetRowValue(row, colName, new DateTime(currentVal.Year, currentVal.Month, currentVal.Day, time.Value.Hours, time.Value.Minutes, time.Value.Seconds, currentVal.Kind));
        }

        /// <summary>
        /// Writes straight into the row dictionary and ignores a row that is not a dictionary.
        /// Nothing notifies the parent, which sees the change only through the shared Model
        /// objects.
        /// </summary>
        private void SetRowValue(object row, string colName, object? value)
        {
            if (row is Dictionary<string, object> dict)
            {
                dict[colName] = value!;
            }
        }
        
        /// <summary>
        /// Builds an inline style from the optional FontSize, Color, FontWeight and TextAlign
        /// properties, copying each value verbatim as CSS. With FontSize 18px and Color red, the
        /// result is "font-size: 18px; color: red; ".
        /// </summary>
        private string GetStaticTextStyle(FormField field)
        {
            var style = "";
            if (field.Properties.ContainsKey("FontSize")) style += $"font-size: {field.Properties["FontSize"]}; ";
            if (field.Properties.ContainsKey("Color")) style += $"color: {field.Properties["Color"]}; ";
            if (field.Properties.ContainsKey("FontWeight")) style += $"font-weight: {field.Properties["FontWeight"]}; ";
            if (field.Properties.ContainsKey("TextAlign")) style += $"text-align: {field.Properties["TextAlign"]}; ";
            return style;
        }

        /// <summary>
        /// Returns true for every field, so RenderField draws whatever reaches it; hiding is
        /// decided earlier by GetVisibleFieldsInOrder.
        /// </summary>
        private bool IsVisible(FormField field)
        {
             return true;
        }

        /// <summary>
        /// Both flags need exactly the lowercase text true, so "True" or "1" leaves paging or
        /// search off.
        /// </summary>
        private bool IsPagingEnabled(FormField field) => field.Properties.ContainsKey("TablePaging") && field.Properties["TablePaging"] == "true";
        private bool IsSearchEnabled(FormField field) => field.Properties.ContainsKey("TableSearch") && field.Properties["TableSearch"] == "true";
        
        /// <summary>
        /// Turns the field's UIProperties into inline CSS. Known names are mapped by lowercase key,
        /// and others pass through as written. Each declaration carries !important so it overrides
        /// other styles on the element; {BackgroundColor: yellow} gives "background-color: yellow
        /// !important; ".
        /// </summary>
        private string GetDynamicStyle(string fieldName)
        {
             if (UIProperties.TryGetValue(fieldName, out var props))
             {
                 var style = "";
                 foreach (var p in props)
                 {
                     var cssProp = p.Key.ToLower() switch
                     {
                         "backgroundcolor" => "background-color",
                         "color" => "color",
                         "fontsize" => "font-size",
                         "fontweight" => "font-weight",
                         "border" => "border",
                         "display" => "display",
                         _ => p.Key
                     };
                     style += $"{cssProp}: {p.Value} !important; ";
                 }
                 return style;
             }
             return "";
        }

        /// <summary>
        /// Search text per table field: OnSearch writes it from the toolbar box, and the table's
        /// Filter lambda reads it each time it filters.
        /// </summary>
        private Dictionary<string, string> _searchStrings = new();
        private void OnSearch(string fieldName, string text) 
        {
            if (_searchStrings.ContainsKey(fieldName)) _searchStrings[fieldName] = text;
            else _searchStrings.Add(fieldName, text);
        }
        
        /// <summary>
        /// A row matches when any cell's text contains the search text, ignoring case, and blank
        /// search text matches every row. Cells are compared through ToString, so a number 2.5
        /// matches "2.5" only in cultures that use a dot.
        /// </summary>
        private bool FilterTable(Dictionary<string, object> row, string searchString)
        {
            if (string.IsNullOrWhiteSpace(searchString)) return true;
            foreach (var val in row.Values)
            {
                if (val?.ToString()?.Contains(searchString, StringComparison.OrdinalIgnoreCase) ?? false)
                    return true;
            }
            return false;
        }
        
        // Validations
        private string? ValidateText(FormField field, string? value)
        {
            // Checks run in order and the first failure wins: required and blank, then length,
            // then Pattern. Empty text that is not required passes without the other checks. With
            // MinLength 3, "ab" fails the length check.
            if (field.IsRequired && string.IsNullOrWhiteSpace(value)) return "Zorunlu alan";
            if (string.IsNullOrEmpty(value)) return null;

            if (field.MinLength.HasValue && value.Length < field.MinLength.Value) 
                return $"En az {field.MinLength.Value} karakter olmalıdır.";
                
            if (field.MaxLength.HasValue && value.Length > field.MaxLength.Value) 
                return $"En fazla {field.MaxLength.Value} karakter olmalıdır.";

            // An invalid Pattern makes Regex.IsMatch throw; the catch logs it and the value
            // passes.
            if (!string.IsNullOrEmpty(field.Pattern))
            {
                try 
                {
                    if (!System.Text.RegularExpressions.Regex.IsMatch(value, field.Pattern))
                        return "Geçersiz format.";
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Regex validation error: " + ex.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// A missing value fails only when the field is required. Bounds are inclusive, so with
        /// MinValue 1 and MaxValue 10, both 1 and 10 pass while 11 fails.
        /// </summary>
        private string? ValidateNumberRange(FormField field, double? value)
        {
            if (field.IsRequired && value == null) return "Zorunlu alan";
            if (value == null) return null;
            if (field.MinValue.HasValue && value < field.MinValue.Value) 
                return $"Değer minimum {field.MinValue.Value} olmalıdır.";
            if (field.MaxValue.HasValue && value > field.MaxValue.Value) 
                return $"Değer maksimum {field.MaxValue.Value} olmalıdır.";
            return null;
        }

        // Layout
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals so Blazor's diff can match frames between
            // renders, and the loop reuses the same numbers for each field, which the diff
            // handles. Keep any new literal unique within its builder, and do not compute sequence
            // numbers.
            builder.OpenComponent<MudGrid>(0);
            builder.AddComponentParameter(1, "Spacing", 3);
            builder.AddComponentParameter(2, "Class", "pa-3");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(gridBuilder =>
            {
                if (Fields != null)
                {
                    // Fields arrive already filtered and ordered by the active view. A field is
                    // read-only when the component-wide flag is set or when the view gives it the
                    // ReadOnly permission.
                    foreach (var field in GetVisibleFieldsInOrder())
                    {
                        var isFieldReadOnly = ReadOnly || GetFieldPermission(field) == "ReadOnly";
                        gridBuilder.OpenComponent<MudItem>(4);
                        // ColumnSpan goes to MudItem's xs breakpoint on MudGrid's 12-column
                        // layout, so a span of 6 gives half width.
                        gridBuilder.AddComponentParameter(5, "xs", field.ColumnSpan);
                        gridBuilder.AddComponentParameter(6, "Class", "position-relative field-wrapper");
                        // The lambda captures the foreach variable, which is a fresh variable on
                        // each iteration, so each item renders its own field.
                        gridBuilder.AddAttribute(7, "ChildContent", (RenderFragment)(itemBuilder => RenderField(itemBuilder, field, isFieldReadOnly)));
                        gridBuilder.CloseComponent();
                    }
                }
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Wraps one field in a div and dispatches on the Type string; a type with no branch
        /// produces only the empty wrapper. Reads use the getter that matches the component's value
        /// type, and writes go through SetValue or a specialised updater.
        /// </summary>
        private void RenderField(RenderTreeBuilder builder, FormField field, bool isFieldReadOnly)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "p-1 md:p-2 w-100");
            if (IsVisible(field))
            {
                if (field.Type == "Text")
                {
                    builder.OpenComponent<MudTextField<string>>(10);
                    builder.AddComponentParameter(11, "Label", field.Label);
                    builder.AddComponentParameter(12, "Placeholder", field.Placeholder);
                    builder.AddComponentParameter(13, "Variant", Variant.Outlined);
                    builder.AddComponentParameter(14, "Margin", Margin.Dense);
                    builder.AddComponentParameter(15, "Value", GetString(field.Name));
                    builder.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<string>(this, v => SetValue(field.Name, v)));
                    // Immediate makes the field report on each keystroke, so SetValue,
                    // ModelChanged and the OnChange script run per keystroke; the run counter in
                    // RunScriptAsync keeps only the latest answer.
                    builder.AddComponentParameter(17, "Immediate", true);
                    // Required marking and validation apply only while the field is editable.
                    builder.AddComponentParameter(18, "Required", field.IsRequired && !isFieldReadOnly);
                    builder.AddComponentParameter(19, "RequiredError", "Zorunlu alan");
                    builder.AddComponentParameter(20, "Validation", new Func<string, string?>(v => ValidateText(field, v)));
                    builder.AddComponentParameter(21, "ReadOnly", isFieldReadOnly);
                    builder.AddComponentParameter(22, "Style", GetDynamicStyle(field.Name));
                    builder.CloseComponent();
                }
                else if (field.Type == "TextArea")
                {
                    // A read-only text area renders as plain text, with line breaks kept by the
                    // whitespace-pre-wrap class, instead of as a disabled input.
                    if (isFieldReadOnly)
                    {
                        builder.OpenElement(23, "div");
                        builder.AddAttribute(24, "class", "my-2");
                        builder.OpenElement(25, "label");
                        builder.AddAttribute(26, "class", "mud-input-label mud-input-label-animated mud-input-label-outlined mud-input-label-margin-dense mb-1");
                        builder.AddContent(27, field.Label);
                        builder.CloseElement();
                        builder.OpenElement(29, "div");
                        builder.AddAttribute(30, "class", "p-4 border rounded-2xl bg-surface-container-highest/5 border-outline-variant/10 text-on-surface whitespace-pre-wrap font-sans text-sm leading-relaxed shadow-sm");
                        builder.AddAttribute(31, "style", "min-height: 100px;");
                        builder.AddContent(32, GetString(field.Name));
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenComponent<MudTextField<string>>(33);
                        builder.AddComponentParameter(34, "Label", field.Label);
                        builder.AddComponentParameter(35, "Placeholder", field.Placeholder);
                        builder.AddComponentParameter(36, "Variant", Variant.Outlined);
                        builder.AddComponentParameter(37, "Margin", Margin.Dense);
                        builder.AddComponentParameter(38, "Lines", 5);
                        builder.AddComponentParameter(39, "Sizing", InputSizing.Auto);
                        builder.AddComponentParameter(40, "Value", GetString(field.Name));
                        builder.AddComponentParameter(41, "ValueChanged", EventCallback.Factory.Create<string>(this, v => SetValue(field.Name, v)));
                        builder.AddComponentParameter(42, "Immediate", true);
                        builder.AddComponentParameter(43, "Required", field.IsRequired && !isFieldReadOnly);
                        builder.AddComponentParameter(44, "RequiredError", "Zorunlu alan");
                        builder.AddComponentParameter(45, "Validation", new Func<string, string?>(v => ValidateText(field, v)));
                        builder.AddComponentParameter(46, "ReadOnly", isFieldReadOnly);
                        builder.AddComponentParameter(47, "Style", GetDynamicStyle(field.Name));
                        builder.CloseComponent();
                    }
                }
                else if (field.Type == "RichText")
                {
                    builder.OpenElement(48, "div");
                    builder.AddAttribute(49, "class", "my-2");
                    builder.OpenElement(50, "label");
                    builder.AddAttribute(51, "class", "mud-input-label mud-input-label-animated mud-input-label-outlined mud-input-label-margin-dense mb-1");
                    builder.AddContent(52, field.Label);
                    builder.CloseElement();
                    // The label is drawn as a separate element above RichTextEditor, and the
                    // editor's changes also go through SetValue.
                    builder.OpenComponent<RichTextEditor>(54);
                    builder.AddComponentParameter(55, "Value", GetString(field.Name));
                    builder.AddComponentParameter(56, "ValueChanged", EventCallback.Factory.Create<string>(this, v => SetValue(field.Name, v)));
                    builder.AddComponentParameter(57, "ReadOnly", isFieldReadOnly);
                    builder.AddComponentParameter(58, "Placeholder", field.Placeholder);
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                else if (field.Type == "Number")
                {
                    // Values are stored as double? through SetValue, so after an edit the model
                    // holds a CLR double or null instead of a JsonElement.
                    builder.OpenComponent<MudNumericField<double?>>(59);
                    builder.AddComponentParameter(60, "Label", field.Label);
                    builder.AddComponentParameter(61, "Placeholder", field.Placeholder);
                    builder.AddComponentParameter(62, "Variant", Variant.Outlined);
                    builder.AddComponentParameter(63, "Margin", Margin.Dense);
                    builder.AddComponentParameter(64, "Value", GetNumber(field.Name));
                    builder.AddComponentParameter(65, "ValueChanged", EventCallback.Factory.Create<double?>(this, v => SetValue(field.Name, v)));
                    builder.AddComponentParameter(66, "Immediate", true);
                    builder.AddComponentParameter(67, "Required", field.IsRequired && !isFieldReadOnly);
                    builder.AddComponentParameter(68, "RequiredError", "Zorunlu alan");
                    builder.AddComponentParameter(69, "Validation", new Func<double?, string?>(v => ValidateNumberRange(field, v)));
                    builder.AddComponentParameter(70, "HideSpinButtons", true);
                    builder.AddComponentParameter(71, "ReadOnly", isFieldReadOnly);
                    builder.AddComponentParameter(72, "Style", GetDynamicStyle(field.Name));
                    builder.CloseComponent();
                }
                else if (field.Type == "Date")
                {
                    // With EnableTime, the date and time pickers edit the same stored DateTime
                    // through UpdateDatePart and UpdateTimePart; without it, the picker's value is
                    // stored as given.
                    if (field.EnableTime)
                    {
                        builder.OpenElement(73, "div");
                        builder.AddAttribute(74, "class", "d-flex gap-2");
                        builder.OpenComponent<MudDatePicker>(75);
                        builder.AddComponentParameter(76, "Label", field.Label);
                        builder.AddComponentParameter(77, "Variant", Variant.Outlined);
                        builder.AddComponentParameter(78, "Margin", Margin.Dense);
                        builder.AddComponentParameter(79, "Date", GetDate(field.Name));
                        builder.AddComponentParameter(80, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => UpdateDatePart(field.Name, v)));
                        builder.AddComponentParameter(81, "ReadOnly", isFieldReadOnly);
                        builder.AddComponentParameter(82, "Style", GetDynamicStyle(field.Name));
                        builder.AddComponentParameter(83, "Class", "flex-grow-1");
                        builder.CloseComponent();
                        builder.OpenElement(85, "div");
                        builder.AddAttribute(86, "style", "max-width: 150px; width: 100%;");
                        builder.OpenComponent<MudTimePicker>(87);
                        builder.AddComponentParameter(88, "Label", "Saat");
                        builder.AddComponentParameter(89, "Variant", Variant.Outlined);
                        builder.AddComponentParameter(90, "Margin", Margin.Dense);
                        builder.AddComponentParameter(91, "Time", GetTime(field.Name));
                        builder.AddComponentParameter(92, "TimeChanged", EventCallback.Factory.Create<TimeSpan?>(this, v => UpdateTimePart(field.Name, v)));
                        builder.AddComponentParameter(93, "ReadOnly", isFieldReadOnly);
                        builder.AddComponentParameter(94, "Disabled", isFieldReadOnly);
                        builder.AddComponentParameter(95, "PickerVariant", PickerVariant.Dialog);
                        builder.CloseComponent();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenComponent<MudDatePicker>(96);
                        builder.AddComponentParameter(97, "Label", field.Label);
                        builder.AddComponentParameter(98, "Variant", Variant.Outlined);
                        builder.AddComponentParameter(99, "Margin", Margin.Dense);
                        builder.AddComponentParameter(100, "Date", GetDate(field.Name));
                        builder.AddComponentParameter(101, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => SetValue(field.Name, v)));
                        builder.AddComponentParameter(102, "ReadOnly", isFieldReadOnly);
                        builder.AddComponentParameter(103, "Style", GetDynamicStyle(field.Name));
                        builder.CloseComponent();
                    }
                }
                else if (field.Type == "Boolean")
                {
                    // The checkbox shows GetBool, so only a bool or JSON boolean appears ticked; a
                    // stored string "true" shows unticked until the box is changed.
                    builder.OpenComponent<MudCheckBox<bool>>(104);
                    builder.AddComponentParameter(105, "Label", field.Label);
                    builder.AddComponentParameter(106, "Dense", true);
                    builder.AddComponentParameter(107, "Color", Color.Primary);
                    builder.AddComponentParameter(108, "Value", GetBool(field.Name));
                    builder.AddComponentParameter(109, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => SetValue(field.Name, v)));
                    builder.AddComponentParameter(110, "ReadOnly", isFieldReadOnly);
                    builder.AddComponentParameter(111, "Disabled", isFieldReadOnly);
                    builder.CloseComponent();
                }
                else if (field.Type == "Select")
                {
                    builder.OpenComponent<MudSelect<string>>(112);
                    builder.AddComponentParameter(113, "Label", field.Label);
                    builder.AddComponentParameter(114, "Variant", Variant.Outlined);
                    builder.AddComponentParameter(115, "Margin", Margin.Dense);
                    builder.AddComponentParameter(116, "AnchorOrigin", Origin.BottomCenter);
                    builder.AddComponentParameter(117, "Value", GetString(field.Name));
                    builder.AddComponentParameter(118, "ValueChanged", EventCallback.Factory.Create<string>(this, v => SetValue(field.Name, v)));
                    builder.AddComponentParameter(119, "Required", field.IsRequired && !isFieldReadOnly);
                    builder.AddComponentParameter(120, "RequiredError", "Zorunlu alan");
                    // Clearing sends null through SetValue, which stores null under the key.
                    builder.AddComponentParameter(121, "Clearable", !isFieldReadOnly);
                    builder.AddComponentParameter(122, "Validation", new Func<string, string?>(v => !string.IsNullOrWhiteSpace(v) || !field.IsRequired ? null : "Zorunlu alan"));
                    builder.AddComponentParameter(123, "ReadOnly", isFieldReadOnly);
                    builder.AddComponentParameter(124, "Style", GetDynamicStyle(field.Name));
                    builder.AddAttribute(125, "ChildContent", (RenderFragment)(optionsBuilder =>
                    {
                        if (field.Options != null)
                        {
                            // The options may have been filled by LoadDynamicOptions; each becomes
                            // an item whose value is stored and whose label is shown.
                            foreach (var opt in field.Options)
                            {
                                optionsBuilder.OpenComponent<MudSelectItem<string>>(126);
                                optionsBuilder.AddComponentParameter(127, "Value", opt.Value);
                                optionsBuilder.AddAttribute(128, "ChildContent", (RenderFragment)(itemBuilder => itemBuilder.AddContent(129, opt.Label)));
                                optionsBuilder.CloseComponent();
                            }
                        }
                    }));
                    builder.CloseComponent();
                }
                else if (field.Type == "MultiSelect")
                {
                    builder.OpenComponent<MudSelect<string>>(130);
                    builder.AddComponentParameter(131, "Label", field.Label);
                    builder.AddComponentParameter(132, "Variant", Variant.Outlined);
                    builder.AddComponentParameter(133, "Margin", Margin.Dense);
                    builder.AddComponentParameter(134, "MultiSelection", true);
                    builder.AddComponentParameter(135, "AnchorOrigin", Origin.BottomCenter);
                    // Reads with GetListValue and writes with SetListValue, so the stored value
                    // becomes a List<string> after the first change, and no OnChange script runs.
                    builder.AddComponentParameter(136, "SelectedValues", GetListValue(field.Name));
                    builder.AddComponentParameter(137, "SelectedValuesChanged", EventCallback.Factory.Create<IReadOnlyCollection<string>>(this, v => SetListValue(field.Name, v)));
                    builder.AddComponentParameter(138, "Required", field.IsRequired && !isFieldReadOnly);
                    builder.AddComponentParameter(139, "RequiredError", "Zorunlu alan");
                    builder.AddComponentParameter(140, "Validation", new Func<IReadOnlyCollection<string>, string?>(v => (v != null && v.Any()) || !field.IsRequired ? null : "Zorunlu alan"));
                    builder.AddComponentParameter(141, "ReadOnly", isFieldReadOnly);
                    builder.AddComponentParameter(142, "Style", GetDynamicStyle(field.Name));
                    builder.AddAttribute(143, "ChildContent", (RenderFragment)(optionsBuilder =>
                    {
                        if (field.Options != null)
                        {
                            foreach (var opt in field.Options)
                            {
                                optionsBuilder.OpenComponent<MudSelectItem<string>>(144);
                                optionsBuilder.AddComponentParameter(145, "Value", opt.Value);
                                optionsBuilder.AddAttribute(146, "ChildContent", (RenderFragment)(itemBuilder => itemBuilder.AddContent(147, opt.Label)));
                                optionsBuilder.CloseComponent();
                            }
                        }
                    }));
                    builder.CloseComponent();
                }
                else if (field.Type == "Image")
                {
                    builder.OpenElement(148, "div");
                    builder.AddAttribute(149, "class", "d-flex justify-center align-center");
                    builder.AddAttribute(150, "style", "width: 100%; min-height: 100px;");
                    // Nothing is drawn inside the box when ImageUrl is absent or empty; Height,
                    // when given, caps the image height, which otherwise defaults to 150px.
                    if (field.Properties.ContainsKey("ImageUrl") && !string.IsNullOrEmpty(field.Properties["ImageUrl"]))
                    {
                        builder.OpenComponent<MudImage>(151);
                        builder.AddComponentParameter(152, "Src", field.Properties["ImageUrl"]);
                        builder.AddComponentParameter(153, "Alt", "Logo");
                        builder.AddComponentParameter(154, "ObjectFit", ObjectFit.Contain);
                        builder.AddComponentParameter(155, "Style", $"max-height: {(field.Properties.ContainsKey("Height") ? field.Properties["Height"] : "150px")}; width: auto;");
                        builder.CloseComponent();
                    }
                    builder.CloseElement();
                }
                else if (field.Type == "StaticText")
                {
                    builder.OpenElement(156, "div");
                    builder.AddAttribute(157, "style", GetStaticTextStyle(field));
                    if (field.Properties.ContainsKey("Content") && !string.IsNullOrEmpty(field.Properties["Content"]))
                    {
                        // AddContent writes the text encoded, so markup in Content shows as
                        // literal characters.
                        builder.AddContent(158, field.Properties["Content"]);
                    }
                    builder.CloseElement();
                }
                else if (field.Type == "RadioGroup")
                {
                    builder.OpenComponent<MudText>(159);
                    builder.AddComponentParameter(160, "Typo", Typo.body2);
                    builder.AddComponentParameter(161, "Class", "mb-1");
                    builder.AddAttribute(162, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(163, field.Label)));
                    builder.CloseComponent();
                    // The label is a separate MudText above the group, and read-only is applied
                    // per radio through Disabled, since the group itself gets no read-only flag.
                    builder.OpenComponent<MudRadioGroup<string>>(165);
                    builder.AddComponentParameter(166, "Value", GetStringValue(field.Name));
                    builder.AddComponentParameter(167, "ValueChanged", EventCallback.Factory.Create<string>(this, v => SetValue(field.Name, v)));
                    builder.AddComponentParameter(168, "Style", GetDynamicStyle(field.Name));
                    builder.AddAttribute(169, "ChildContent", (RenderFragment)(radioBuilder =>
                    {
                        if (field.Options != null)
                        {
                            foreach (var opt in field.Options)
                            {
                                radioBuilder.OpenComponent<MudRadio<string>>(170);
                                radioBuilder.AddComponentParameter(171, "Value", opt.Value);
                                radioBuilder.AddComponentParameter(172, "Color", Color.Primary);
                                radioBuilder.AddComponentParameter(173, "Dense", true);
                                radioBuilder.AddComponentParameter(174, "Disabled", isFieldReadOnly);
                                radioBuilder.AddAttribute(175, "ChildContent", (RenderFragment)(labelBuilder => labelBuilder.AddContent(176, opt.Label)));
                                radioBuilder.CloseComponent();
                            }
                        }
                    }));
                    builder.CloseComponent();
                }
                else if (field.Type == "Divider")
                {
                    // One Color property tints both the optional bold heading and the divider
                    // line, and defaults to inherit.
                    var dividerColor = field.Properties.ContainsKey("Color") ? field.Properties["Color"] : "inherit";
                    builder.OpenElement(177, "div");
                    builder.AddAttribute(178, "class", "w-100 my-4");
                    if (field.Properties.ContainsKey("Content") && !string.IsNullOrEmpty(field.Properties["Content"]))
                    {
                        builder.OpenComponent<MudText>(179);
                        builder.AddComponentParameter(180, "Typo", Typo.subtitle1);
                        builder.AddComponentParameter(181, "Class", "mb-1");
                        builder.AddComponentParameter(182, "Style", "color: " + dividerColor);
                        builder.AddAttribute(183, "ChildContent", (RenderFragment)(textBuilder =>
                        {
                            textBuilder.OpenElement(184, "b");
                            textBuilder.AddContent(185, field.Properties["Content"]);
                            textBuilder.CloseElement();
                        }));
                        builder.CloseComponent();
                    }
                    builder.OpenComponent<MudDivider>(186);
                    builder.AddComponentParameter(187, "Style", "border-top-width: 2px; border-color: " + dividerColor);
                    builder.AddComponentParameter(188, "DividerType", DividerType.Middle);
                    builder.AddComponentParameter(189, "Class", "my-2");
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                else if (field.Type == "Button")
                {
                    builder.OpenElement(190, "div");
                    builder.AddAttribute(191, "class", $"d-flex {(field.ColumnSpan < 12 ? "" : "justify-start")} mt-2");
                    builder.OpenComponent<MudButton>(192);
                    builder.AddComponentParameter(193, "Variant", Variant.Filled);
                    builder.AddComponentParameter(194, "Color", Color.Primary);
                    // A Button stores nothing. A click runs its OnChangeScript, if any, through
                    // RunScriptAsync, whose reply can update other fields and styles.
                    builder.AddComponentParameter(195, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => !string.IsNullOrEmpty(field.OnChangeScript) ? RunScriptAsync(field.OnChangeScript) : Task.CompletedTask));
                    builder.AddComponentParameter(196, "Disabled", isFieldReadOnly);
                    builder.AddComponentParameter(197, "Style", GetDynamicStyle(field.Name));
                    builder.AddAttribute(198, "ChildContent", (RenderFragment)(buttonBuilder => buttonBuilder.AddContent(199, field.Label)));
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                else if (field.Type == "Signature")
                {
                    RenderSignatureField(builder, field, isFieldReadOnly);
                }
                else if (field.Type == "Table")
                {
                    RenderTableField(builder, field, isFieldReadOnly);
                }
                else if (field.Type == "FileUpload")
                {
                    RenderFileUploadField(builder, field, isFieldReadOnly);
                }
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Read-only mode shows the stored image when the value starts with data:image, /api/ or
        /// http, and a placeholder badge otherwise. Editable mode renders the canvas the JS helpers
        /// draw on, with clear and save buttons, plus a badge when the model holds any non-empty
        /// value. The Height property sizes both the canvas box and the read-only image, defaulting
        /// to 150px.
        /// </summary>
        private void RenderSignatureField(RenderTreeBuilder builder, FormField field, bool isFieldReadOnly)
        {
            var height = field.Properties.ContainsKey("Height") ? field.Properties["Height"] : "150px";

            builder.OpenComponent<MudText>(200);
            builder.AddComponentParameter(201, "Typo", Typo.subtitle2);
            builder.AddComponentParameter(202, "Class", "font-bold text-on-surface mb-1.5 flex items-center gap-1.5");
            builder.AddAttribute(203, "ChildContent", (RenderFragment)(textBuilder =>
            {
                textBuilder.AddMarkupContent(204, "<span class=\"material-symbols-outlined text-[16px] text-primary\">draw</span> ");
                textBuilder.AddContent(205, field.Label);
            }));
            builder.CloseComponent();

            if (isFieldReadOnly)
            {
                var signature = GetStringValue(field.Name);
                if (!string.IsNullOrEmpty(signature) && (signature.StartsWith("data:image") || signature.StartsWith("/api/") || signature.StartsWith("http")))
                {
                    builder.OpenElement(206, "div");
                    builder.AddAttribute(207, "class", "p-2 border border-outline-variant/10 rounded-2xl bg-surface-container-low/30 dark:bg-white/2 max-w-[320px] shadow-sm");
                    builder.OpenComponent<MudImage>(208);
                    builder.AddComponentParameter(209, "Src", signature);
                    builder.AddComponentParameter(210, "Alt", "İmza");
                    builder.AddComponentParameter(211, "Style", $"max-height: {height}; width: 100%; object-fit: contain; border-radius: 12px;");
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(212, "<span class=\"inline-flex items-center gap-1 text-[11px] font-bold text-on-surface-variant/50 uppercase tracking-wider py-1.5 px-3 border border-outline-variant/5 rounded-xl bg-surface-container-low/30 dark:bg-white/2\"><span class=\"material-symbols-outlined text-[14px]\">edit_off</span>\r\n                                        İmza Eklenmemiş\r\n                                    </span>");
                }
            }
            else
            {
                builder.OpenElement(213, "div");
                builder.AddAttribute(214, "class", "border border-dashed border-primary/30 bg-surface-container-low/50 dark:bg-white/2 rounded-2xl relative overflow-hidden transition-all duration-300 hover:border-primary/50");
                builder.AddAttribute(215, "style", $"width: 100%; height: {height};");
                builder.AddMarkupContent(216, "<div class=\"absolute inset-0 flex flex-col items-center justify-center pointer-events-none opacity-20 select-none\"><span class=\"material-symbols-outlined text-[36px] text-on-surface-variant\">draw</span>\r\n                                        <span class=\"text-[10px] font-bold uppercase tracking-widest text-on-surface-variant mt-1\">İmzanızı Buraya Atın</span></div>");
                // The canvas id ties this element to the sig_ ids used by OnAfterRenderAsync,
                // ClearSignature and SaveSignature. The canvas sits above the hint overlay, which
                // ignores pointer events, so strokes reach the canvas.
                builder.OpenElement(217, "canvas");
                builder.AddAttribute(218, "id", $"sig_{field.Name}");
                builder.AddAttribute(219, "style", "width: 100%; height: 100%; position: relative; z-index: 10;");
                builder.CloseElement();
                builder.OpenElement(221, "div");
                builder.AddAttribute(222, "class", "absolute bottom-2.5 right-2.5 flex gap-2 z-20");

                builder.OpenElement(223, "button");
                // Native buttons with type button, so clicks do not submit an enclosing form.
                builder.AddAttribute(224, "type", "button");
                builder.AddAttribute(225, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ClearSignature(field.Name)));
                builder.AddAttribute(226, "class", "px-3 py-1.5 rounded-lg bg-error/10 hover:bg-error/20 text-error text-[10px] font-bold uppercase tracking-wider transition-all duration-300 hover:scale-[1.02] active:scale-95 flex items-center gap-1 border border-error/20 shadow-sm");
                builder.AddAttribute(227, "disabled", isFieldReadOnly);
                builder.AddMarkupContent(228, "<span class=\"material-symbols-outlined text-[13px]\">delete</span>\r\n                                            Temizle\r\n                                        ");
                builder.CloseElement();

                builder.OpenElement(230, "button");
                builder.AddAttribute(231, "type", "button");
                builder.AddAttribute(232, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveSignature(field.Name)));
                builder.AddAttribute(233, "class", "px-3 py-1.5 rounded-lg bg-success/10 hover:bg-success/20 text-success text-[10px] font-bold uppercase tracking-wider transition-all duration-300 hover:scale-[1.02] active:scale-95 flex items-center gap-1 border border-success/20 shadow-sm");
                builder.AddAttribute(234, "disabled", isFieldReadOnly);
                builder.AddMarkupContent(235, "<span class=\"material-symbols-outlined text-[13px]\">check</span>\r\n                                            Kaydet\r\n                                        ");
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();

                // The badge reflects the model, not the canvas, so strokes that were never saved
                // do not show it.
                if (!string.IsNullOrEmpty(GetStringValue(field.Name)))
                {
                    builder.AddMarkupContent(236, "<div class=\"inline-flex items-center gap-1.5 px-3 py-1 mt-2.5 rounded-full bg-success/10 border border-success/20 text-[10px] font-bold text-success animate-pulse\"><span class=\"w-1.5 h-1.5 rounded-full bg-success\"></span>\r\n                                        İmza Kaydedildi\r\n                                    </div>");
                }
            }
        }

        /// <summary>
        /// Binds a MudTable to the live row list from GetListObjectValue, so display, sorting and
        /// filtering read the same dictionaries that the editors and delete buttons change. Search
        /// and paging follow the TableSearch and TablePaging properties, and rows are added with
        /// the button below the table.
        /// </summary>
        private void RenderTableField(RenderTreeBuilder builder, FormField field, bool isFieldReadOnly)
        {
            builder.OpenComponent<MudTable<Dictionary<string, object>>>(237);
            // May add an empty list to Model during render when the field has no value yet.
            builder.AddComponentParameter(238, "Items", GetListObjectValue(field.Name));
            builder.AddComponentParameter(239, "Hover", true);
            builder.AddComponentParameter(240, "Dense", true);
            builder.AddComponentParameter(241, "Striped", true);
            builder.AddComponentParameter(242, "Bordered", true);
            builder.AddComponentParameter(243, "Elevation", 0);
            builder.AddComponentParameter(244, "FixedHeader", true);
            // Without paging, the table has a fixed 400px height with a fixed header; with paging,
            // the height follows the rows.
            builder.AddComponentParameter(245, "Height", IsPagingEnabled(field) ? "auto" : "400px");
            builder.AddComponentParameter(246, "CanCancelEdit", true);
            builder.AddComponentParameter(247, "SortLabel", "Sort By");
            // The lambda reads _searchStrings at filter time, so text typed in the search box
            // applies on the next render without rebuilding this parameter.
            builder.AddComponentParameter(248, "Filter", new Func<Dictionary<string, object>, bool>(x => FilterTable(x, _searchStrings.ContainsKey(field.Name) ? _searchStrings[field.Name] : "")));
            builder.AddComponentParameter(249, "RowsPerPage", 5);
            builder.AddComponentParameter(250, "Class", "bg-surface-container-low dark:bg-white/5 border border-outline-variant/10 rounded-2xl overflow-hidden shadow-sm");
            builder.AddAttribute(251, "ToolBarContent", (RenderFragment)(toolbarBuilder =>
            {
                if (IsSearchEnabled(field))
                {
                    toolbarBuilder.OpenComponent<MudSpacer>(252);
                    toolbarBuilder.CloseComponent();
                    toolbarBuilder.OpenComponent<MudTextField<string>>(254);
                    // The box has no Value binding; it only reports its text to OnSearch, which
                    // stores it per field.
                    toolbarBuilder.AddComponentParameter(255, "ValueChanged", EventCallback.Factory.Create<string>(this, s => OnSearch(field.Name, s)));
                    toolbarBuilder.AddComponentParameter(256, "Placeholder", "Ara...");
                    toolbarBuilder.AddComponentParameter(257, "Adornment", Adornment.Start);
                    toolbarBuilder.AddComponentParameter(258, "AdornmentIcon", Icons.Material.Filled.Search);
                    toolbarBuilder.AddComponentParameter(259, "IconSize", Size.Medium);
                    toolbarBuilder.AddComponentParameter(260, "Class", "mt-0");
                    toolbarBuilder.CloseComponent();
                }
            }));
            builder.AddAttribute(261, "HeaderContent", (RenderFragment)(headerBuilder =>
            {
                if (field.Columns != null)
                {
                    foreach (var col in field.Columns)
                    {
                        headerBuilder.OpenComponent<MudTh>(262);
                        headerBuilder.AddAttribute(263, "ChildContent", (RenderFragment)(thBuilder =>
                        {
                            thBuilder.OpenComponent<MudTableSortLabel<Dictionary<string, object>>>(264);
                            // Sort keys follow the column type: numbers with missing cells as 0,
                            // dates with missing cells as DateTime.MinValue, and text otherwise.
                            // In ascending order, empty date and text cells therefore sort before
                            // filled ones.
                            thBuilder.AddComponentParameter(265, "SortBy", new Func<Dictionary<string, object>, object>(x => col.Type switch { "Number" => GetRowNumber(x, col.Name) ?? 0, "Date" => GetRowDate(x, col.Name) ?? DateTime.MinValue, _ => GetRowString(x, col.Name) }));
                            thBuilder.AddAttribute(266, "ChildContent", (RenderFragment)(labelBuilder => labelBuilder.AddContent(267, col.Title)));
                            thBuilder.CloseComponent();
                        }));
                        headerBuilder.CloseComponent();
                    }
                    // An extra header cell lines up with the delete-button cell added to each row.
                    headerBuilder.OpenComponent<MudTh>(268);
                    headerBuilder.AddComponentParameter(269, "Style", "width: 50px;");
                    headerBuilder.CloseComponent();
                }
            }));
            builder.AddAttribute(270, "RowTemplate", (RenderFragment<Dictionary<string, object>>)(row => rowBuilder =>
            {
                if (field.Columns != null)
                {
                    foreach (var col in field.Columns)
                    {
                        rowBuilder.OpenComponent<MudTd>(271);
                        rowBuilder.AddComponentParameter(272, "DataLabel", col.Title);
                        // Cells show the raw stored value, so dates and numbers appear in their
                        // default text form; typed editors appear only in the editing template.
                        rowBuilder.AddAttribute(273, "ChildContent", (RenderFragment)(tdBuilder => tdBuilder.AddContent(274, GetRowValue(row, col.Name))));
                        rowBuilder.CloseComponent();
                    }
                    rowBuilder.OpenComponent<MudTd>(275);
                    rowBuilder.AddAttribute(276, "ChildContent", (RenderFragment)(tdBuilder =>
                    {
                        if (!isFieldReadOnly)
                        {
                            tdBuilder.OpenComponent<MudIconButton>(277);
                            tdBuilder.AddComponentParameter(278, "Icon", Icons.Material.Filled.Delete);
                            tdBuilder.AddComponentParameter(279, "Size", Size.Small);
                            tdBuilder.AddComponentParameter(280, "Color", Color.Error);
                            // Captures this row's dictionary so RemoveRow can remove it by
                            // reference.
                            tdBuilder.AddComponentParameter(281, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveRow(field.Name, row)));
                            tdBuilder.CloseComponent();
                        }
                    }));
                    rowBuilder.CloseComponent();
                }
            }));
            // Used when MudTable puts a row into edit mode. Each cell gets a typed editor from
            // RenderTableCellEditor, which writes into the row dictionary on change.
            builder.AddAttribute(282, "RowEditingTemplate", (RenderFragment<Dictionary<string, object>>)(row => rowBuilder =>
            {
                if (field.Columns != null)
                {
                    foreach (var col in field.Columns)
                    {
                        rowBuilder.OpenComponent<MudTd>(283);
                        rowBuilder.AddComponentParameter(284, "DataLabel", col.Title);
                        rowBuilder.AddAttribute(285, "ChildContent", (RenderFragment)(tdBuilder => RenderTableCellEditor(tdBuilder, row, col, isFieldReadOnly)));
                        rowBuilder.CloseComponent();
                    }
                }
            }));
            // The pager, offering page sizes from 5 to 50, appears only when TablePaging is true;
            // RowsPerPage starts at 5.
            builder.AddAttribute(318, "PagerContent", (RenderFragment)(pagerBuilder =>
            {
                if (IsPagingEnabled(field))
                {
                    pagerBuilder.OpenComponent<MudTablePager>(319);
                    pagerBuilder.AddComponentParameter(320, "PageSizeOptions", new int[] { 5, 10, 25, 50 });
                    pagerBuilder.CloseComponent();
                }
            }));
            builder.CloseComponent();

            // The add button is a native button outside the table, and AddRow checks MaxRows
            // before adding.
            if (!isFieldReadOnly)
            {
                builder.OpenElement(321, "div");
                builder.AddAttribute(322, "class", "flex justify-center mt-3");
                builder.OpenElement(323, "button");
                builder.AddAttribute(324, "type", "button");
                builder.AddAttribute(325, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddRow(field)));
                builder.AddAttribute(326, "class", "inline-flex items-center gap-1.5 px-4.5 py-2 rounded-xl bg-primary/10 hover:bg-primary/20 text-primary border border-primary/20 text-xs font-bold transition-all duration-300 hover:scale-[1.02] active:scale-95 shadow-sm");
                builder.AddMarkupContent(327, "<span class=\"material-symbols-outlined text-[16px]\">add</span>\r\n                                        ");
                builder.AddMarkupContent(328, "<span>Satır Ekle</span>");
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Read-only cells show the raw value. Editable cells get an editor for Text, Number, Date
        /// or Boolean columns, and a column of any other type renders an empty cell. Edits go
        /// through SetRowValue or the row date and time updaters and raise no ModelChanged.
        /// </summary>
        private void RenderTableCellEditor(RenderTreeBuilder builder, Dictionary<string, object> row, TableColumn col, bool isFieldReadOnly)
        {
            if (isFieldReadOnly)
            {
                builder.AddContent(286, GetRowValue(row, col.Name));
                return;
            }

            if (col.Type == "Text")
            {
                builder.OpenComponent<MudTextField<string>>(287);
                builder.AddComponentParameter(288, "Value", GetRowString(row, col.Name));
                builder.AddComponentParameter(289, "ValueChanged", EventCallback.Factory.Create<string>(this, v => SetRowValue(row, col.Name, v)));
                builder.AddComponentParameter(290, "Margin", Margin.Dense);
                builder.CloseComponent();
            }
            else if (col.Type == "Number")
            {
                // Stores a double? into the row, replacing the integer 0 that AddRow puts in new
                // Number cells.
                builder.OpenComponent<MudNumericField<double?>>(291);
                builder.AddComponentParameter(292, "Value", GetRowNumber(row, col.Name));
                builder.AddComponentParameter(293, "ValueChanged", EventCallback.Factory.Create<double?>(this, v => SetRowValue(row, col.Name, v)));
                builder.AddComponentParameter(294, "Margin", Margin.Dense);
                builder.CloseComponent();
            }
            else if (col.Type == "Date")
            {
                if (col.EnableTime)
                {
                    builder.OpenElement(295, "div");
                    builder.AddAttribute(296, "class", "d-flex gap-2");
                    builder.OpenComponent<MudDatePicker>(297);
                    builder.AddComponentParameter(298, "Date", GetRowDate(row, col.Name));
                    builder.AddComponentParameter(299, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => UpdateRowDatePart(row, col.Name, v)));
                    builder.AddComponentParameter(300, "Margin", Margin.Dense);
                    builder.AddComponentParameter(301, "Class", "flex-grow-1");
                    builder.CloseComponent();
                    builder.OpenElement(303, "div");
                    builder.AddAttribute(304, "style", "max-width: 110px; width: 100%;");
                    builder.OpenComponent<MudTimePicker>(305);
                    builder.AddComponentParameter(306, "Time", GetRowTime(row, col.Name));
                    builder.AddComponentParameter(307, "TimeChanged", EventCallback.Factory.Create<TimeSpan?>(this, v => UpdateRowTimePart(row, col.Name, v)));
                    builder.AddComponentParameter(308, "Margin", Margin.Dense);
                    builder.AddComponentParameter(309, "PickerVariant", PickerVariant.Dialog);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenComponent<MudDatePicker>(310);
                    builder.AddComponentParameter(311, "Date", GetRowDate(row, col.Name));
                    builder.AddComponentParameter(312, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => SetRowValue(row, col.Name, v)));
                    builder.AddComponentParameter(313, "Margin", Margin.Dense);
                    builder.CloseComponent();
                }
            }
            else if (col.Type == "Boolean")
            {
                builder.OpenComponent<MudCheckBox<bool>>(314);
                builder.AddComponentParameter(315, "Value", GetRowBool(row, col.Name));
                builder.AddComponentParameter(316, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => SetRowValue(row, col.Name, v)));
                builder.AddComponentParameter(317, "Dense", true);
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Draws the label, an upload area when the field is editable, and the file list parsed
        /// from the model, with download and remove buttons. Picking files calls HandleFileUploads,
        /// which stores the enlarged list.
        /// </summary>
        private void RenderFileUploadField(RenderTreeBuilder builder, FormField field, bool isFieldReadOnly)
        {
            builder.OpenComponent<MudText>(329);
            builder.AddComponentParameter(330, "Typo", Typo.subtitle2);
            builder.AddComponentParameter(331, "Class", "font-bold text-on-surface mb-1.5 flex items-center gap-1.5");
            builder.AddAttribute(332, "ChildContent", (RenderFragment)(textBuilder =>
            {
                textBuilder.AddMarkupContent(333, "<span class=\"material-symbols-outlined text-[16px] text-primary\">upload_file</span> ");
                textBuilder.AddContent(334, field.Label);
            }));
            builder.CloseComponent();

            if (!isFieldReadOnly)
            {
                builder.OpenComponent<MudFileUpload<IReadOnlyList<IBrowserFile>>>(335);
                // Accept filters the browser's picker by extension; HandleFileUploads itself does
                // not check file types.
                builder.AddComponentParameter(336, "Accept", ".pdf,.doc,.docx,.jpg,.png,.jpeg,.xls,.xlsx");
                builder.AddComponentParameter(337, "FilesChanged", EventCallback.Factory.Create<IReadOnlyList<IBrowserFile>>(this, files => HandleFileUploads(field.Name, files)));
                builder.AddAttribute(373, "SelectedTemplate", (RenderFragment<IReadOnlyList<IBrowserFile>>)(_ => _ => { })); // listed below from the model
                builder.AddAttribute(338, "CustomContent", (RenderFragment<MudFileUpload<IReadOnlyList<IBrowserFile>>>)(upload => contentBuilder =>
                {
                    contentBuilder.OpenElement(339, "div");
                    // Clicking the custom area opens the picker through the upload component
                    // passed to the template.
                    contentBuilder.AddAttribute(372, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => upload.OpenFilePickerAsync()));
                    contentBuilder.AddMarkupContent(340, "<label class=\"w-full flex flex-col items-center justify-center border-2 border-dashed border-outline-variant/20 hover:border-primary/40 bg-surface-container-low/50 dark:bg-white/2 hover:bg-primary/5 dark:hover:bg-primary/5 rounded-2xl py-7 px-4 transition-all duration-300 cursor-pointer text-center group shadow-sm\"><div class=\"w-11 h-11 rounded-full bg-primary/10 flex items-center justify-center text-primary mb-3 group-hover:scale-110 transition-transform duration-300\"><span class=\"material-symbols-outlined text-[20px]\">cloud_upload</span></div>\r\n                                            <span class=\"text-xs font-bold text-on-surface\">Dosya Yüklemek İçin Seçin</span>\r\n                                            <span class=\"text-[10px] font-semibold text-on-surface-variant opacity-60 mt-1\">PDF, Word, Excel veya Görsel (Max. 10MB)</span></label>");
                    contentBuilder.CloseElement();
                }));
                builder.CloseComponent();
            }

            // Parsed again on every render, so the list reflects the model even after a script
            // replaces the value.
            var uploadedFiles = GetUploadedFiles(field.Name);
            if (uploadedFiles.Any())
            {
                builder.OpenElement(341, "div");
                builder.AddAttribute(342, "class", "mt-3.5 space-y-2");
                foreach (var doc in uploadedFiles)
                {
                    builder.OpenElement(343, "div");
                    builder.AddAttribute(344, "class", "flex items-center justify-between gap-4 p-3 bg-surface-container-low/50 dark:bg-white/2 border border-outline-variant/10 rounded-xl hover:bg-surface-container-high/50 dark:hover:bg-white/5 transition-all duration-300");

                    builder.OpenElement(345, "div");
                    builder.AddAttribute(346, "class", "flex items-center gap-3 min-w-0");
                    builder.AddMarkupContent(347, "<div class=\"w-8 h-8 rounded-lg bg-surface-container-highest dark:bg-white/5 flex items-center justify-center text-on-surface-variant shrink-0\"><span class=\"material-symbols-outlined text-[18px]\">insert_drive_file</span></div>\r\n                                                ");
                    builder.OpenElement(348, "div");
                    builder.AddAttribute(349, "class", "min-w-0");
                    builder.OpenElement(350, "span");
                    builder.AddAttribute(351, "class", "text-xs font-bold text-on-surface block truncate max-w-[200px] md:max-w-[400px]");
                    builder.AddContent(352, doc.FileName);
                    builder.CloseElement();
                    builder.OpenElement(354, "span");
                    builder.AddAttribute(355, "class", "text-[9px] font-bold text-on-surface-variant opacity-60 block");
                    // Size in bytes is shown as kilobytes with one decimal, so 2048 bytes shows as
                    // 2.0 KB with the culture's separator; a size of 0 or less, as for bare data
                    // URLs, shows nothing.
                    builder.AddContent(356, doc.Size <= 0 ? "" : $"{doc.Size / 1024d:N1} KB");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(358, "div");
                    builder.AddAttribute(359, "class", "flex items-center gap-1.5 shrink-0");
                    // The download button appears only for data URLs, /api/ paths or http links,
                    // and passes the entry's DataUrl to DeviceService.OpenUrlAsync.
                    if (!string.IsNullOrEmpty(doc.DataUrl) && (doc.DataUrl.StartsWith("data:") || doc.DataUrl.StartsWith("/api/") || doc.DataUrl.StartsWith("http")))
                    {
                        builder.OpenElement(360, "button");
                        builder.AddAttribute(361, "type", "button");
                        builder.AddAttribute(362, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeviceService.OpenUrlAsync(doc.DataUrl)));
                        builder.AddAttribute(363, "class", "w-7.5 h-7.5 rounded-lg bg-info/10 hover:bg-info/20 text-info flex items-center justify-center transition-all hover:scale-105 active:scale-95");
                        builder.AddAttribute(364, "title", "Dosyayı İndir");
                        builder.AddMarkupContent(365, "<span class=\"material-symbols-outlined text-[16px]\">download</span>");
                        builder.CloseElement();
                    }
                    if (!isFieldReadOnly)
                    {
                        builder.OpenElement(366, "button");
                        builder.AddAttribute(367, "type", "button");
                        // Passes the displayed entry, and RemoveFile matches it by name and size
                        // against the list it reads from the model.
                        builder.AddAttribute(368, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveFile(field.Name, doc)));
                        builder.AddAttribute(369, "class", "w-7.5 h-7.5 rounded-lg bg-error/10 hover:bg-error/20 text-error flex items-center justify-center transition-all hover:scale-105 active:scale-95");
                        builder.AddAttribute(370, "title", "Sil");
                        builder.AddMarkupContent(371, "<span class=\"material-symbols-outlined text-[16px]\">delete</span>");
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
    }
}
