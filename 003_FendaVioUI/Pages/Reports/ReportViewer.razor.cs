/*
 * Shows one saved custom report, picked by the Guid in the route, on a page whose markup is built
 * by hand in BuildRenderTree. On initialization it loads the report definition from the
 * "reporting" client. It then builds a column-label map from the report's selected fields and
 * posts to the execute endpoint to get rows, each a dictionary of raw JSON values. Rendering
 * follows that state: a spinner while report is null, a loading panel while reportData is null,
 * then a table or a placeholder for non-table visual types. The refresh button reruns
 * ExecuteReport, and the analyze button sends up to 50 rows as text to the "workflow" client's AI
 * endpoint, with the Analyzing flag guarding against overlapping runs.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Resources;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace FendaVio.UI.Pages.Reports
{
    [Authorize]
    [Route("/reports/view/{Id:guid}")]
    public class ReportViewer : ComponentBase
    {
        /// <summary>
        /// Bound from the route; the :guid constraint means URLs whose last segment is not a Guid
        /// never reach this component.
        /// </summary>
        [Parameter] public Guid Id { get; set; }

        [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        [Inject] private IDialogService DialogService { get; set; } = default!;
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private IHttpClientFactory ClientFactory { get; set; } = default!;

        /// <summary>
        /// Null until the definition request returns a value; BuildRenderTree treats null as "still
        /// loading" and shows only the spinner.
        /// </summary>
        CustomReportDto? report;
        /// <summary>
        /// Null means rows have not arrived yet; ExecuteReport's failure paths set an empty list so
        /// the loading panel is replaced by an empty table.
        /// </summary>
        List<Dictionary<string, JsonElement>>? reportData;
        /// <summary>
        /// Filled by BuildColumnLabelMap from the report's selected fields and consulted first by
        /// GetColumnLabel, ahead of StandardLabels.
        /// </summary>
        private Dictionary<string, string> _columnLabelMap = new Dictionary<string, string>();

        /// <summary>
        /// The comparer is case-insensitive, so "status" and "Status" get the same header label;
        /// the Status badge check in the table body, however, compares the key with exact case.
        /// </summary>
        private static readonly Dictionary<string, string> StandardLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "InstanceId", "ID" },
            { "WorkflowName", "İş Akışı" },
            { "StartedAt", "Başlangıç" },
            { "CompletedAt", "Tamamlanma" },
            { "Status", "Durum" },
            { "Initiator", "Başlatan" },
            { "FormData", "Form Verisi" }
        };

        /// <summary>
        /// Sequence numbers are fixed literals so the renderer can match frames between renders;
        /// inside the loops the same numbers repeat per row and cell, and with no key attribute
        /// rows are diffed by position.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, Loc["AppRepView_PageTitle"].Value)));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n\n");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "space-y-6 pb-20");

            // Report is null before the definition fetch completes, and stays null if that fetch
            // failed or returned no value.
            if (report == null)
            {
                builder.AddMarkupContent(6, "<div class=\"flex justify-center py-20\"><div class=\"w-10 h-10 border-4 border-primary border-t-transparent rounded-full animate-spin\"></div></div>");
            }
            else
            {
                // Header
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "flex flex-col md:flex-row md:items-center justify-between gap-6 border-b border-outline-variant/10 pb-4");

                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "flex items-center gap-4");
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "w-12 h-12 rounded-xl bg-primary/10 text-primary flex items-center justify-center shadow-inner");
                builder.OpenElement(13, "span");
                builder.AddAttribute(14, "class", "material-symbols-outlined text-[24px] font-bold");
                // Any visual type whose enum name contains "Chart" gets the pie icon; every other
                // type gets the table icon.
                builder.AddContent(15, report.VisualType.ToString().Contains("Chart") ? "pie_chart" : "table_chart");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(16, "\n                ");
                builder.OpenElement(17, "div");
                builder.OpenElement(18, "h1");
                builder.AddAttribute(19, "class", "font-headline text-xl font-black text-on-surface tracking-tight");
                builder.AddContent(20, report.Name);
                builder.CloseElement();
                builder.AddMarkupContent(21, "\n                    ");
                builder.OpenElement(22, "p");
                builder.AddAttribute(23, "class", "text-xs text-on-surface-variant mt-1 font-medium max-w-xl");
                // Null, empty or whitespace-only descriptions fall back to the localized default
                // text.
                builder.AddContent(24, string.IsNullOrWhiteSpace(report.Description) ? Loc["AppRepView_DescDefault"].Value : report.Description);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(25, "\n            ");

                // Actions
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "flex items-center gap-2");

                builder.OpenElement(28, "button");
                builder.AddAttribute(29, "class", "px-4 py-2 bg-surface-container-high text-on-surface rounded-lg text-xs font-bold flex items-center hover:bg-surface-container-highest transition-all");
                builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/reports/custom")));
                builder.AddMarkupContent(31, "<span class=\"material-symbols-outlined mr-1.5 text-[16px]\">arrow_back</span> Geri Dön\n                ");
                builder.CloseElement();

                // The analyze button is hidden while rows are loading and when execution returned
                // no rows, matching the early return in AnalyzeReportWithAi.
                if (reportData != null && reportData.Any())
                {
                    builder.OpenElement(32, "button");
                    builder.AddAttribute(33, "class", "px-4 py-2 bg-secondary text-on-secondary rounded-lg text-xs font-bold flex items-center hover:brightness-110 transition-all shadow-md disabled:opacity-50");
                    builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AnalyzeReportWithAi));
                    // Bound to Analyzing, which AnalyzeReportWithAi sets and re-renders before its
                    // first await, so the button disables while the request runs.
                    builder.AddAttribute(35, "disabled", Analyzing);
                    builder.AddMarkupContent(36, "<span class=\"material-symbols-outlined mr-1.5 text-[16px]\">auto_awesome</span>\n                        ");
                    builder.AddContent(37, Loc[Analyzing ? "AppRepView_BtnAnalyzing" : "AppRepView_BtnAnalyze"].Value);
                    builder.CloseElement();
                }

                builder.OpenElement(38, "button");
                builder.AddAttribute(39, "class", "px-4 py-2 bg-primary text-on-primary rounded-lg text-xs font-bold flex items-center hover:bg-primary/90 transition-all shadow-md hover:shadow-lg");
                // Refresh reruns ExecuteReport without clearing reportData, so the old rows stay
                // visible until the new result replaces them.
                builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExecuteReport));
                builder.AddMarkupContent(41, "<span class=\"material-symbols-outlined mr-1.5 text-[16px]\">refresh</span>\n                    Yenile\n                ");
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();

                // After the first execution this branch is not reached again through a failure,
                // because ExecuteReport's error paths assign an empty list when reportData is
                // null.
                if (reportData == null)
                {
                    builder.OpenElement(42, "div");
                    builder.AddAttribute(43, "class", "flex flex-col justify-center items-center py-20 opacity-50 bg-surface-container-low dark:bg-[#1e1e1e] rounded-3xl border border-outline-variant/10 shadow-sm");
                    builder.AddMarkupContent(44, "<div class=\"w-8 h-8 border-4 border-primary/50 border-t-primary rounded-full animate-spin mb-4\"></div>\n                ");
                    builder.OpenElement(45, "span");
                    builder.AddAttribute(46, "class", "text-sm font-bold uppercase tracking-widest text-on-surface-variant");
                    builder.AddContent(47, Loc["AppRepView_LoadingData"].Value);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(48, "div");
                    builder.AddAttribute(49, "class", "bg-surface-container-low dark:bg-[#1e1e1e] rounded-3xl border border-outline-variant/10 shadow-[0_12px_40px_rgba(0,0,0,0.03)] dark:shadow-[0_12px_40px_rgba(0,0,0,0.25)] overflow-hidden");

                    builder.OpenElement(50, "div");
                    builder.AddAttribute(51, "class", "px-6 py-4.5 border-b border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a] flex items-center justify-between");
                    builder.AddMarkupContent(52, "<div class=\"flex items-center gap-2\"><span class=\"material-symbols-outlined text-primary text-[18px]\">data_table</span>\n                        <h3 class=\"font-headline text-sm font-bold text-on-surface uppercase tracking-wider\">Sonuçlar</h3></div>\n                    ");
                    builder.OpenElement(53, "div");
                    builder.AddAttribute(54, "class", "text-[10px] font-bold uppercase tracking-widest text-on-surface-variant bg-surface-container-high px-2 py-1 rounded");
                    builder.AddMarkupContent(55, "\n                        Toplam ");
                    builder.AddContent(56, reportData.Count);
                    builder.AddMarkupContent(57, " kayıt\n                    ");
                    builder.CloseElement();
                    builder.CloseElement();

                    // Only the Table visual type renders data; every other type shows the
                    // placeholder panel.
                    if (report.VisualType == ReportVisualType.Table)
                    {
                        builder.OpenElement(58, "div");
                        builder.AddAttribute(59, "class", "overflow-x-auto");
                        builder.OpenElement(60, "table");
                        builder.AddAttribute(61, "class", "w-full text-left border-collapse");

                        builder.OpenElement(62, "thead");
                        builder.OpenElement(63, "tr");
                        builder.AddAttribute(64, "class", "bg-surface-container/50 border-b border-outline-variant/10");
                        // An empty result gives a single placeholder header cell and an empty
                        // tbody.
                        if (reportData.Any())
                        {
                            // Headers come from the first row's keys only, while each row's cells
                            // follow that row's own key order, so columns line up only when every
                            // row has the same keys in the same order.
                            foreach (var columnKey in reportData.First().Keys)
                            {
                                builder.OpenElement(65, "th");
                                builder.AddAttribute(66, "class", "px-6 py-4 text-[11px] font-bold text-on-surface-variant/70 uppercase tracking-wider");
                                builder.AddContent(67, GetColumnLabel(columnKey));
                                builder.CloseElement();
                            }
                        }
                        else
                        {
                            builder.AddMarkupContent(68, "<th class=\"px-6 py-4 text-[11px] font-bold text-on-surface-variant/70 uppercase tracking-wider\">Veri Bulunamadı</th>");
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(69, "\n                            ");

                        builder.OpenElement(70, "tbody");
                        builder.AddAttribute(71, "class", "divide-y divide-outline-variant/10");
                        foreach (var row in reportData)
                        {
                            builder.OpenElement(72, "tr");
                            builder.AddAttribute(73, "class", "hover:bg-surface-container-highest/20 transition-colors");
                            foreach (var cell in row)
                            {
                                builder.OpenElement(74, "td");
                                builder.AddAttribute(75, "class", "px-6 py-4 text-xs text-on-surface");
                                // Only the exact key "Status" is drawn as a colored badge; all
                                // other cells go through FormatCellValue.
                                if (cell.Key == "Status")
                                {
                                    builder.OpenElement(76, "span");
                                    builder.AddAttribute(77, "class", GetStatusBadgeClass(cell.Value) + " px-2 py-1 rounded-full text-[10px] font-bold uppercase tracking-wider");
                                    builder.AddContent(78, GetStatusLabel(cell.Value));
                                    builder.CloseElement();
                                }
                                else
                                {
                                    builder.AddContent(79, FormatCellValue(cell.Key, cell.Value));
                                }
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                        }
                        builder.CloseElement();

                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(80, "<div class=\"p-12 flex flex-col items-center justify-center text-center\"><div class=\"w-20 h-20 rounded-full bg-secondary/10 text-secondary flex items-center justify-center mb-4\"><span class=\"material-symbols-outlined text-[40px]\">bar_chart</span></div>\n                        <h3 class=\"text-lg font-bold text-on-surface\">Grafikler Henüz Desteklenmiyor</h3>\n                        <p class=\"text-sm text-on-surface-variant mt-2 max-w-md\">Şu anda sadece Tablo görünümü desteklenmektedir. Grafikler yakında eklenecektir.</p></div>");
                    }

                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Resolves a header label in four steps: the report-specific map, then the standard
        /// labels, then the "Form." prefix rule, then the raw key. For example, "Form.city" becomes
        /// "City" and an unknown key "Region" is shown unchanged.
        /// </summary>
        private string GetColumnLabel(string key)
        {
            if (_columnLabelMap.TryGetValue(key, out var label))
            {
                return label;
            }

            if (StandardLabels.TryGetValue(key, out var stdLabel))
            {
                return stdLabel;
            }

            // "Form.fieldKey" -> "FieldKey"
            if (key.StartsWith("Form.", StringComparison.OrdinalIgnoreCase))
            {
                // Stripping the prefix from exactly "Form." leaves an empty string, which is
                // returned as is because indexing cleanKey[0] would throw.
                var cleanKey = key.Substring("Form.".Length);
                if (cleanKey.Length == 0)
                {
                    return cleanKey;
                }
                return char.ToUpper(cleanKey[0]) + cleanKey.Substring(1);
            }

            return key;
        }

        /// <summary>
        /// Accepts the status as either a JSON number or a numeric string, so 2 and "2" give the
        /// same label; -1 marks "not parsed" and falls to the default arm.
        /// </summary>
        private static string GetStatusLabel(JsonElement val)
        {
            int statusCode = -1;
            if (val.ValueKind == JsonValueKind.Number)
            {
                statusCode = val.GetInt32();
            }
            else if (int.TryParse(val.GetString(), out int parsed))
            {
                statusCode = parsed;
            }

            // Known codes 0 to 3 map to fixed labels; any other value, such as 7 or a non-numeric
            // string, is shown as its raw JSON text.
            return statusCode switch
            {
                0 => "Aktif",
                1 => "Tamamlandı",
                2 => "İptal Edildi",
                3 => "Askıda",
                _ => val.ToString()
            };
        }

        /// <summary>
        /// Uses the same parsing as GetStatusLabel, so a cell's badge color and its label always
        /// come from the same code; unknown codes get neutral surface colors.
        /// </summary>
        private static string GetStatusBadgeClass(JsonElement val)
        {
            int statusCode = -1;
            if (val.ValueKind == JsonValueKind.Number)
            {
                statusCode = val.GetInt32();
            }
            else if (int.TryParse(val.GetString(), out int parsed))
            {
                statusCode = parsed;
            }

            return statusCode switch
            {
                0 => "bg-blue-500/15 text-blue-500",
                1 => "bg-green-500/15 text-green-600",
                2 => "bg-red-500/15 text-red-500",
                3 => "bg-yellow-500/15 text-yellow-600",
                _ => "bg-surface-container-high text-on-surface"
            };
        }

        /// <summary>
        /// Turns a raw JSON cell into display text. JSON null and values whose text is empty or
        /// whitespace become "-", strings appear without quotes, and objects or arrays appear as
        /// their JSON text.
        /// </summary>
        private static string FormatCellValue(string key, JsonElement val)
        {
            if (val.ValueKind == JsonValueKind.Null)
            {
                return "-";
            }

            // For JSON strings ToString gives the unquoted text; for other kinds it gives the raw
            // JSON text.
            var strVal = val.ToString();
            if (string.IsNullOrWhiteSpace(strVal))
            {
                return "-";
            }

            // Date formatting fallback
            if (key.EndsWith("At", StringComparison.OrdinalIgnoreCase) || key.EndsWith("Date", StringComparison.OrdinalIgnoreCase))
            {
                // TryParse uses the current culture. A value with no offset parses with
                // Unspecified kind, and ToLocalTime treats that as UTC before converting.
                if (DateTime.TryParse(strVal, out var dt))
                {
                    return dt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
                }
            }

            return strVal;
        }

        /// <summary>
        /// Order matters here: the definition must load first, the label map is built from it, and
        /// only then are rows executed, so the first table render already has its labels.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            var client = ClientFactory.CreateClient("reporting");
            try
            {
                report = await client.GetFromJsonAsync<CustomReportDto>($"/api/customreports/{Id}");
            }
            catch (Exception ex)
            {
                // On a failed definition load the user sees the error and is sent back to the
                // report list; report stays null, so the steps below are skipped.
                Snackbar.Add(string.Format(Loc["Common_DataLoadError"].Value, ex.Message), Severity.Error);
                Navigation.NavigateTo("/reports/custom");
            }
            // A successful response whose body is JSON null also leaves report null, in which case
            // nothing further runs.
            if (report != null)
            {
                BuildColumnLabelMap();
                await ExecuteReport();
            }
        }

        /// <summary>
        /// Precomputes labels for the report's selected fields, which are expected as a JSON array
        /// of strings. For example, ["Status","Form.city"] maps Status to its standard label and
        /// Form.city to "City".
        /// </summary>
        private void BuildColumnLabelMap()
        {
            // Cleared first so a rebuild never keeps labels from a previous definition.
            _columnLabelMap.Clear();
            if (report == null || string.IsNullOrEmpty(report.SelectedFieldsJson)) return;

            try
            {
                var keys = JsonSerializer.Deserialize<List<string>>(report.SelectedFieldsJson);
                if (keys == null) return;

                // Keys that have neither the "Form." prefix nor a standard label get no entry;
                // GetColumnLabel then falls back to the raw key.
                foreach (var key in keys)
                {
                    if (key.StartsWith("Form.", StringComparison.OrdinalIgnoreCase))
                    {
                        var cleanKey = key.Substring("Form.".Length);
                        // Uses the same capitalization rule as GetColumnLabel, so the map and the
                        // fallback give identical labels for Form fields.
                        _columnLabelMap[key] = cleanKey.Length == 0 ? cleanKey : char.ToUpper(cleanKey[0]) + cleanKey.Substring(1);
                    }
                    else if (StandardLabels.TryGetValue(key, out var stdLabel))
                    {
                        _columnLabelMap[key] = stdLabel;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error building column label map: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the report on the server with no filters and stores the rows. Being an event
        /// callback target, it triggers a re-render once it completes.
        /// </summary>
        private async Task ExecuteReport()
        {
            try
            {
                var client = ClientFactory.CreateClient("reporting");
                var filters = new Dictionary<string, string>();
                // The empty dictionary is serialized as an empty JSON object, meaning no filters.
                var res = await client.PostAsJsonAsync($"/api/customreports/{Id}/execute", filters);

                if (res.IsSuccessStatusCode)
                {
                    // A successful response replaces reportData wholesale; a JSON null body would
                    // set it back to null and show the loading panel again.
                    reportData = await res.Content.ReadFromJsonAsync<List<Dictionary<string, JsonElement>>>();
                }
                else
                {
                    // The ??= keeps rows from an earlier run when a refresh fails, and creates an
                    // empty list only when nothing was loaded yet.
                    reportData ??= new();
                    // The response body text is put into the localized error message shown to the
                    // user.
                    Snackbar.Add(string.Format(Loc["Common_DataLoadError"].Value, await res.Content.ReadAsStringAsync()), Severity.Error);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error executing report: " + ex.Message);
                reportData ??= new();
                Snackbar.Add(string.Format(Loc["Common_DataLoadError"].Value, ex.Message), Severity.Error);
            }
        }

        /// <summary>
        /// Guards against overlapping analysis runs and drives the button's disabled state and
        /// label.
        /// </summary>
        bool Analyzing = false;

        private async Task AnalyzeReportWithAi()
        {
            // The disabled button alone does not stop a second click that arrives before the
            // re-render, so the flag is checked here as well.
            if (reportData == null || !reportData.Any() || Analyzing)
            {
                return;
            }

            Analyzing = true;
            // Forces a render now so the disabled state and "analyzing" label appear before the
            // network await.
            StateHasChanged();

            try
            {
                var client = ClientFactory.CreateClient("workflow");
                var sample = new System.Text.StringBuilder();
                sample.AppendLine($"Rapor Adı: {report?.Name}");
                sample.AppendLine($"Açıklama: {report?.Description}");
                sample.AppendLine("Veriler:");

                // At most 50 rows are sent, each as "Key: value" pairs joined by commas. With 120
                // rows, 50 are listed and a closing line notes the 70 left out.
                var rows = reportData.Take(50).ToList(); // Max 50 satır analizde AI'a gönderiliyor
                foreach (var row in rows)
                {
                    var rowText = string.Join(", ", row.Select(kv => $"{kv.Key}: {kv.Value}"));
                    sample.AppendLine($"- {rowText}");
                }

                if (reportData.Count > 50)
                {
                    sample.AppendLine($"... ({reportData.Count - 50} satır daha bulunuyor)");
                }

                // The prompt embeds the report name, description and row sample built above; the
                // model name is sent as a fixed value.
                var request = new AiPromptRequest
                {
                    Prompt = $"Lütfen şu rapor verilerini analiz et, önemli trendleri, anomalileri özetle ve 3-4 maddede rapor hakkında Türkçe bir yönetici özeti çıkart:\n\n{sample}",
                    Model = "custom"
                };

                var res = await client.PostAsJsonAsync("api/ai/process", request);
                if (res.IsSuccessStatusCode)
                {
                    var json = await res.Content.ReadFromJsonAsync<AiPromptResponse>();
                    // A missing or null response body yields a fallback message instead of an
                    // empty dialog.
                    var resultText = json?.Response ?? "AI boş yanıt döndü.";

                    // The text is HTML-encoded before newlines become <br/>, so model output shows
                    // as plain text with line breaks; reversing the order would escape the break
                    // tags too.
                    await DialogService.ShowMessageBoxAsync("AI Rapor Analizi", (MarkupString)WebUtility.HtmlEncode(resultText).Replace("\n", "<br/>"), "Kapat");
                }
                else
                {
                    var errMsg = await res.Content.ReadAsStringAsync();
                    Snackbar.Add("AI Analiz Hatası: " + errMsg, Severity.Error);
                }
            }
            catch (Exception ex)
            {
                // Network and deserialization exceptions are reported in a snackbar instead of
                // escaping the event handler.
                Snackbar.Add("AI bağlantı hatası: " + ex.Message, Severity.Error);
            }
            finally
            {
                // Runs on success, on an error status and on an exception, so the button is always
                // re-enabled and re-rendered.
                Analyzing = false;
                StateHasChanged();
            }
        }
    }
}
