/*
 * Admin page, limited to the SuperAdmin and Admin roles, for viewing and editing AI provider
 * settings: provider, base URL, default model and API key. On initialization it fetches the
 * AI-category settings from the workflow service and maps them by key into a view model, with
 * built-in defaults for any that are missing. The hand-written render tree binds MudBlazor inputs
 * two-way to that model. Submitting the form turns the model back into four settings rows, posts
 * them to the workflow service, then copies them to the identity service. A test panel sends a
 * prompt built from the current, possibly unsaved, form values to the AI endpoint and shows the
 * reply or error inline.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Net.Http.Json;
using FendaVio.Shared.Models;
using MudBlazor;
using Microsoft.Extensions.Localization;
using FendaVio.Shared.Resources;
using FendaVio.Shared.Dtos;

namespace FendaVio.UI.Pages.Admin;

/// <summary>
/// Two Authorize attributes are stacked. The role-based one requires the user to hold at least one
/// of the two listed roles.
/// </summary>
[Authorize]
[Authorize(Roles = "SuperAdmin, Admin")]
[Route("/admin/settings/ai")]
public class AiSettings : ComponentBase
{
    /// <summary>
    /// The snackbar is the only channel for user-facing errors and confirmations. The HTTP calls
    /// use the named clients "workflow" and "identity", whose base addresses come from the host's
    /// client registration.
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IHttpClientFactory HttpClientFactory { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;

    /// <summary>
    /// Loading starts as true, so the first render shows the spinner instead of the form while
    /// OnInitializedAsync is still waiting on LoadSettings.
    /// </summary>
    private bool Loading = true;
    /// <summary>
    /// Saving and TestingConnection disable their buttons and swap in progress labels. Blazor
    /// re-renders at the handler's first await and again when it finishes, so the user sees both
    /// states.
    /// </summary>
    private bool Saving = false;
    private bool TestingConnection = false;

    /// <summary>
    /// This model is edited in place and never replaced. The form, the test request and the save
    /// mapping all read this one instance.
    /// </summary>
    private AiSettingsViewModel SettingsModel { get; set; } = new();
    /// <summary>
    /// The default prompt is only prefilled text for the test panel. It is never saved.
    /// </summary>
    private string TestPrompt { get; set; } = "Merhaba, hızlı bir test yapıyorum. 10 kelimeden kısa bir yanıt verir misin?";
    private string TestResponse { get; set; } = "";

    /// <summary>
    /// These defaults show if loading fails. They match the fallbacks in MapToAiViewModel, so a
    /// missing setting and a failed load give the same form.
    /// </summary>
    public class AiSettingsViewModel
    {
        public string Provider { get; set; } = "Ollama";
        public string BaseUrl { get; set; } = "http://10.47.0.2:11434";
        public string DefaultModel { get; set; } = "llama3.2";
        public string ApiKey { get; set; } = "";
    }

    /// <summary>
    /// Each sequence number is tied to a fixed place in this method, which lets the renderer diff
    /// one render against the next. Blocks that appear only sometimes, such as the spinner, the API
    /// key field and the response panel, use numbers of their own, so showing or hiding them does
    /// not disturb their siblings.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // Every visible string goes through the localizer. A key with no resource entry shows the
        // key name itself.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, Loc["Page_AiSettings_Title"].Value)));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "space-y-8 pb-20");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "flex flex-col md:flex-row md:items-center justify-between gap-6 border-b border-outline-variant/10 pb-6");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "flex items-center gap-4.5");
        builder.AddMarkupContent(10, "<div class=\"w-14 h-14 rounded-2xl bg-primary/10 text-primary flex items-center justify-center shadow-inner\"><span class=\"material-symbols-outlined text-[28px] font-bold\">auto_awesome</span></div>");
        builder.OpenElement(11, "div");
        builder.OpenElement(12, "h1");
        builder.AddAttribute(13, "class", "font-headline text-2xl font-black text-on-surface tracking-tight");
        builder.AddContent(14, Loc["AiSettings_Header"].Value);
        builder.CloseElement();
        builder.OpenElement(16, "p");
        builder.AddAttribute(17, "class", "text-xs text-on-surface-variant mt-1 font-semibold tracking-wide uppercase opacity-75");
        builder.AddContent(18, Loc["AiSettings_Desc"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The spinner and the form are mutually exclusive, so nothing can be edited or submitted
        // until LoadSettings has set Loading back to false.
        if (Loading)
        {
            builder.AddMarkupContent(19, "<div class=\"flex justify-center py-20\"><div class=\"w-10 h-10 border-4 border-primary border-t-transparent rounded-full animate-spin\"></div></div>");
        }
        else
        {
            // OnValidSubmit calls SaveAiSettings only after DataAnnotationsValidator passes. The
            // view model has no annotations, so any submit reaches the save.
            builder.OpenComponent<EditForm>(20);
            builder.AddComponentParameter(21, "Model", SettingsModel);
            builder.AddComponentParameter(22, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAiSettings));
            // The EditContext passed in is not used. The fields bind straight to SettingsModel
            // through Value/ValueChanged pairs.
            builder.AddAttribute(23, "ChildContent", (RenderFragment<EditContext>)(context => form =>
            {
                form.OpenComponent<DataAnnotationsValidator>(24);
                form.CloseComponent();

                form.OpenElement(26, "div");
                form.AddAttribute(27, "class", "bg-surface-container-low dark:bg-[#1e1e1e] rounded-3xl border border-outline-variant/10 shadow-[0_12px_40px_rgba(0,0,0,0.03)] dark:shadow-[0_12px_40px_rgba(0,0,0,0.25)] overflow-hidden");

                form.OpenElement(28, "div");
                form.AddAttribute(29, "class", "px-6 py-5 border-b border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a] flex items-center gap-2.5");
                form.AddMarkupContent(30, "<span class=\"material-symbols-outlined text-primary text-[20px]\">smart_toy</span>");
                form.OpenElement(31, "h3");
                form.AddAttribute(32, "class", "font-headline text-sm font-bold text-on-surface uppercase tracking-wider");
                form.AddContent(33, Loc["AiSettings_ProviderSettings"].Value);
                form.CloseElement();
                form.CloseElement();

                form.OpenElement(35, "div");
                form.AddAttribute(36, "class", "p-6 space-y-6");

                form.OpenElement(37, "div");
                form.AddAttribute(38, "class", "grid grid-cols-1 md:grid-cols-2 gap-6");

                form.OpenElement(39, "div");
                form.OpenComponent<MudSelect<string>>(40);
                form.AddComponentParameter(41, "Label", Loc["AiSettings_ProviderLabel"].Value);
                form.AddComponentParameter(42, "Variant", Variant.Outlined);
                form.AddComponentParameter(43, "Required", true);
                form.AddComponentParameter(44, "AnchorOrigin", Origin.BottomCenter);
                form.AddComponentParameter(45, "Class", "text-on-surface");
                form.AddComponentParameter(46, "Value", SettingsModel.Provider);
                // Changing the provider updates the model, and the re-render that follows shows or
                // hides the API key field below.
                form.AddComponentParameter(47, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SettingsModel.Provider = value));
                form.AddAttribute(48, "ChildContent", (RenderFragment)(items =>
                {
                    items.OpenComponent<MudSelectItem<string>>(49);
                    items.AddComponentParameter(50, "Value", "Ollama");
                    items.AddAttribute(51, "ChildContent", (RenderFragment)(item => item.AddContent(52, Loc["AiSettings_ProviderOllama"].Value)));
                    items.CloseComponent();
                    items.OpenComponent<MudSelectItem<string>>(54);
                    items.AddComponentParameter(55, "Value", "OpenAI-Compatible");
                    items.AddAttribute(56, "ChildContent", (RenderFragment)(item => item.AddContent(57, Loc["AiSettings_ProviderOpenAI"].Value)));
                    items.CloseComponent();
                }));
                form.CloseComponent();
                form.CloseElement();

                form.OpenElement(59, "div");
                form.OpenComponent<MudTextField<string>>(60);
                form.AddComponentParameter(61, "Label", Loc["AiSettings_DefaultModelLabel"].Value);
                form.AddComponentParameter(62, "Variant", Variant.Outlined);
                form.AddComponentParameter(63, "Required", true);
                form.AddComponentParameter(64, "Placeholder", "llama3.2");
                form.AddComponentParameter(65, "HelperText", Loc["AiSettings_DefaultModelHelper"].Value);
                form.AddComponentParameter(66, "Class", "text-on-surface");
                form.AddComponentParameter(67, "Value", SettingsModel.DefaultModel);
                form.AddComponentParameter(68, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SettingsModel.DefaultModel = value));
                form.CloseComponent();
                form.CloseElement();

                form.OpenElement(70, "div");
                form.AddAttribute(71, "class", "md:col-span-2");
                form.OpenComponent<MudTextField<string>>(72);
                form.AddComponentParameter(73, "Label", Loc["AiSettings_BaseUrlLabel"].Value);
                form.AddComponentParameter(74, "Variant", Variant.Outlined);
                form.AddComponentParameter(75, "Required", true);
                form.AddComponentParameter(76, "Placeholder", "http://10.47.0.2:11434");
                form.AddComponentParameter(77, "HelperText", Loc["AiSettings_BaseUrlHelper"].Value);
                form.AddComponentParameter(78, "Class", "text-on-surface");
                form.AddComponentParameter(79, "Value", SettingsModel.BaseUrl);
                form.AddComponentParameter(80, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SettingsModel.BaseUrl = value));
                form.CloseComponent();
                form.CloseElement();

                // The API key field appears only for the second provider option. If the provider
                // is switched back, the key stays in the model and is still saved and sent with
                // test prompts.
                if (SettingsModel.Provider == "OpenAI-Compatible")
                {
                    form.OpenElement(81, "div");
                    form.AddAttribute(82, "class", "md:col-span-2");
                    form.OpenComponent<MudTextField<string>>(83);
                    form.AddComponentParameter(84, "Label", Loc["AiSettings_ApiKeyLabel"].Value);
                    form.AddComponentParameter(85, "Variant", Variant.Outlined);
                    // The password input type only masks what is typed on screen.
                    form.AddComponentParameter(86, "InputType", InputType.Password);
                    form.AddComponentParameter(87, "Placeholder", Loc["AiSettings_ApiKeyPlaceholder"].Value);
                    form.AddComponentParameter(88, "HelperText", Loc["AiSettings_ApiKeyHelper"].Value);
                    form.AddComponentParameter(89, "Class", "text-on-surface");
                    form.AddComponentParameter(90, "Value", SettingsModel.ApiKey);
                    form.AddComponentParameter(91, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SettingsModel.ApiKey = value));
                    form.CloseComponent();
                    form.CloseElement();
                }
                form.CloseElement();

                form.OpenElement(93, "div");
                form.AddAttribute(94, "class", "p-6 bg-surface-container-lowest dark:bg-[#121212] rounded-2xl border border-outline-variant/10 space-y-4 shadow-sm");
                form.OpenElement(95, "h4");
                form.AddAttribute(96, "class", "text-sm font-bold text-on-surface flex items-center gap-2");
                form.AddMarkupContent(97, "<span class=\"material-symbols-outlined text-[18px]\">bolt</span>");
                form.AddContent(98, Loc["AiSettings_TestConnectionTitle"].Value);
                form.CloseElement();
                form.OpenElement(100, "p");
                form.AddAttribute(101, "class", "text-xs text-on-surface-variant");
                form.AddContent(102, Loc["AiSettings_TestConnectionDesc"].Value);
                form.CloseElement();

                form.OpenElement(104, "div");
                form.AddAttribute(105, "class", "grid grid-cols-1 md:grid-cols-4 gap-4 items-end");
                form.OpenElement(106, "div");
                form.AddAttribute(107, "class", "md:col-span-3");
                form.OpenComponent<MudTextField<string>>(108);
                form.AddComponentParameter(109, "Label", Loc["AiSettings_TestPromptLabel"].Value);
                form.AddComponentParameter(110, "Variant", Variant.Outlined);
                form.AddComponentParameter(111, "Placeholder", Loc["AiSettings_TestPromptPlaceholder"].Value);
                form.AddComponentParameter(112, "Margin", Margin.Dense);
                form.AddComponentParameter(113, "Class", "text-on-surface");
                form.AddComponentParameter(114, "Value", TestPrompt);
                form.AddComponentParameter(115, "ValueChanged", EventCallback.Factory.Create<string>(this, value => TestPrompt = value));
                form.CloseComponent();
                form.CloseElement();
                // This is a plain button with type "button", so clicking it runs SendTestPrompt
                // without submitting the surrounding EditForm or triggering validation.
                form.OpenElement(117, "button");
                form.AddAttribute(118, "type", "button");
                form.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendTestPrompt));
                form.AddAttribute(120, "class", "w-full px-5 py-3 bg-secondary text-on-secondary hover:brightness-110 active:scale-95 rounded-xl text-xs font-bold shadow-md hover:shadow-lg transition-all duration-300 flex items-center justify-center gap-2 hover:scale-[1.02] disabled:opacity-50");
                // The button stays disabled while a test request is running, which keeps a second
                // click from sending a second concurrent prompt.
                form.AddAttribute(121, "disabled", TestingConnection);
                form.AddMarkupContent(122, "<span class=\"material-symbols-outlined text-[16px]\">play_arrow</span>");
                form.AddContent(123, TestingConnection ? Loc["Btn_Testing"].Value : Loc["Btn_SendTestPrompt"].Value);
                form.CloseElement();
                form.CloseElement();

                // SendTestPrompt clears TestResponse when it starts, so the panel disappears until
                // a reply or an error text arrives.
                if (!string.IsNullOrEmpty(TestResponse))
                {
                    form.OpenElement(124, "div");
                    form.AddAttribute(125, "class", "mt-4 p-4 rounded-xl border border-outline-variant/10 bg-surface-container/50 text-sm space-y-2");
                    form.OpenElement(126, "div");
                    form.AddAttribute(127, "class", "text-[10px] font-bold text-on-surface-variant uppercase tracking-widest");
                    form.AddContent(128, Loc["AiSettings_AiResponse"].Value);
                    form.CloseElement();
                    form.OpenElement(130, "div");
                    form.AddAttribute(131, "class", "text-on-surface whitespace-pre-line font-mono text-xs");
                    form.AddContent(132, TestResponse);
                    form.CloseElement();
                    form.CloseElement();
                }
                form.CloseElement();

                form.OpenElement(134, "div");
                form.AddAttribute(135, "class", "flex items-center justify-end gap-3 pt-4 border-t border-outline-variant/10");
                form.OpenElement(136, "button");
                // As a submit button inside the EditForm, this starts validation and then
                // SaveAiSettings. Disabling it while Saving is true blocks a second save until the
                // first one finishes.
                form.AddAttribute(137, "type", "submit");
                form.AddAttribute(138, "class", "px-6 py-3 bg-primary text-on-primary hover:brightness-110 active:scale-95 rounded-xl text-xs font-bold shadow-md hover:shadow-lg transition-all duration-300 flex items-center gap-2 hover:scale-[1.02] disabled:opacity-50");
                form.AddAttribute(139, "disabled", Saving);
                form.AddMarkupContent(140, "<span class=\"material-symbols-outlined text-[16px]\">save</span>");
                form.AddContent(141, Saving ? Loc["Btn_Saving"].Value : Loc["Btn_SaveSettings"].Value);
                form.CloseElement();
                form.CloseElement();

                form.CloseElement();
                form.CloseElement();
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// LoadSettings catches its own errors, so initialization always completes and the form is
    /// shown, filled with either the fetched values or the defaults.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadSettings();
    }

    /// <summary>
    /// Requests the settings in the AI category as a list of key/value rows, then copies them into
    /// SettingsModel. A failure leaves the model as it was and shows an error snackbar.
    /// </summary>
    private async Task LoadSettings()
    {
        Loading = true;
        try
        {
            var client = HttpClientFactory.CreateClient("workflow");
            // A JSON null body gives an empty list, so every field falls back to its default
            // instead of failing.
            var settings = await client.GetFromJsonAsync<List<SystemSetting>>("api/settings/category/AI") ?? new();
            MapToAiViewModel(settings);
        }
        catch (Exception ex)
        {
            // This covers network failures, non-success status codes and bad JSON alike. The
            // exception message is shown after the localized prefix.
            Snackbar.Add($"{Loc["AiSettings_LoadError"]}: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Runs on success and on failure, so the spinner never stays on screen after the
            // request ends.
            Loading = false;
        }
    }

    /// <summary>
    /// Saves in two steps. The workflow service gets the settings first and must succeed. The
    /// identity service then gets a copy on a best-effort basis.
    /// </summary>
    private async Task SaveAiSettings()
    {
        Saving = true;
        try
        {
            // The rows are built once, so both services receive the same four settings.
            var settings = MapFromAiViewModel();
            
            // 1. Workflow API'ye kaydet (Kaynak)
            var workflowClient = HttpClientFactory.CreateClient("workflow");
            var workflowResponse = await workflowClient.PostAsJsonAsync("api/settings/batch", settings);
            // A non-success status throws here, which skips the identity sync and the success
            // message and goes to the outer catch, which shows the save error.
            workflowResponse.EnsureSuccessStatusCode();
            
            // 2. Identity API'ye anında senkronize et
            try
            {
                var identityClient = HttpClientFactory.CreateClient("identity");
                var responseIdentity = await identityClient.PostAsJsonAsync("api/identity/settings/batch", settings);
                // An identity-side failure is only written to the console together with the
                // response body. The outer flow goes on and still reports success.
                if (!responseIdentity.IsSuccessStatusCode)
                {
                    var content = await responseIdentity.Content.ReadAsStringAsync();
                    Console.WriteLine($"Failed to sync settings to identity service. Status: {responseIdentity.StatusCode}, Error: {content}");
                }
            }
            catch (Exception syncEx)
            {
                // Network errors during the sync are caught here as well, so they cannot reach the
                // outer catch and turn a completed workflow save into a reported failure.
                Console.WriteLine($"Failed to sync AI settings to identity service: {syncEx.Message}");
            }

            // This is reached whenever the workflow save succeeded, whatever happened with the
            // identity sync.
            Snackbar.Add(Loc["AiSettings_SaveSuccess"], Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"{Loc["AiSettings_SaveError"]}: {ex.Message}", Severity.Error);
        }
        finally
        {
            Saving = false;
        }
    }

    /// <summary>
    /// Tests the settings that are in the form right now, not the saved ones, so a provider or URL
    /// can be tried before saving.
    /// </summary>
    private async Task SendTestPrompt()
    {
        // A prompt that is empty or only whitespace stops here with a warning, and no request is
        // sent.
        if (string.IsNullOrWhiteSpace(TestPrompt)) 
        {
            Snackbar.Add(Loc["AiSettings_PromptEmptyWarning"], Severity.Warning);
            return;
        }

        TestingConnection = true;
        // Clearing the old reply first means a reply from an earlier test is never left on screen
        // next to a new attempt.
        TestResponse = "";
        try
        {
            var client = HttpClientFactory.CreateClient("workflow");
            // Provider, base URL, model and key are copied from the view model into the request,
            // so the endpoint can use them in place of stored configuration.
            var request = new AiPromptRequest
            {
                Prompt = TestPrompt,
                Provider = SettingsModel.Provider,
                BaseUrl = SettingsModel.BaseUrl,
                Model = SettingsModel.DefaultModel,
                ApiKey = SettingsModel.ApiKey
            };
            
            var response = await client.PostAsJsonAsync("api/ai/process", request);
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<AiPromptResponse>();
                // A body that reads as null, or has a null Response, shows the localized
                // empty-response text, and the test still counts as successful.
                TestResponse = result?.Response ?? Loc["AiSettings_EmptyResponse"];
                Snackbar.Add(Loc["AiSettings_TestSuccess"], Severity.Success);
            }
            else
            {
                var error = await response.Content.ReadAsStringAsync();
                // The localized format takes the numeric status as {0} and the raw response body
                // as {1}. For example, a 500 with body "x" fills in 500 and "x".
                TestResponse = string.Format(Loc["AiSettings_TestHttpError"], (int)response.StatusCode, error);
                Snackbar.Add(Loc["AiSettings_TestFailed"], Severity.Error);
            }
        }
        catch (Exception ex)
        {
            // Exceptions such as an unreachable host or an unreadable reply end up here and show
            // their message inline, not only in the snackbar.
            TestResponse = $"{Loc["AiSettings_ConnectionError"]}: {ex.Message}";
            Snackbar.Add(Loc["AiSettings_ConnectionErrorAlert"], Severity.Error);
        }
        finally
        {
            TestingConnection = false;
        }
    }

    /// <summary>
    /// Looks each key up with FirstOrDefault, so for a duplicate key the first row wins. A missing
    /// row or a null value falls back to the default. For example, a list holding only
    /// "Ai:Provider" keeps that provider and resets the URL, model and key.
    /// </summary>
    private void MapToAiViewModel(List<SystemSetting> settings)
    {
        SettingsModel.Provider = settings.FirstOrDefault(s => s.Key == "Ai:Provider")?.Value ?? "Ollama";
        SettingsModel.BaseUrl = settings.FirstOrDefault(s => s.Key == "Ai:BaseUrl")?.Value ?? "http://10.47.0.2:11434";
        SettingsModel.DefaultModel = settings.FirstOrDefault(s => s.Key == "Ai:DefaultModel")?.Value ?? "llama3.2";
        SettingsModel.ApiKey = settings.FirstOrDefault(s => s.Key == "Ai:ApiKey")?.Value ?? "";
    }

    /// <summary>
    /// Produces the four rows in the category "AI", the same category that LoadSettings requests.
    /// Only the key row is flagged IsEncrypted, and only when it is non-empty. An empty key is sent
    /// as "" with IsEncrypted false.
    /// </summary>
    private List<SystemSetting> MapFromAiViewModel()
    {
        return new List<SystemSetting>
        {
            new() { Key = "Ai:Provider", Value = SettingsModel.Provider, Category = "AI" },
            new() { Key = "Ai:BaseUrl", Value = SettingsModel.BaseUrl, Category = "AI" },
            new() { Key = "Ai:DefaultModel", Value = SettingsModel.DefaultModel, Category = "AI" },
            new() { Key = "Ai:ApiKey", Value = SettingsModel.ApiKey ?? "", Category = "AI", IsEncrypted = !string.IsNullOrEmpty(SettingsModel.ApiKey) }
        };
    }
}
