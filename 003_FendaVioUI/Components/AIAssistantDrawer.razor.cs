/*
 * A right-anchored MudBlazor drawer built by hand in BuildRenderTree that hosts a chat with an AI
 * backend and, for admin roles, shows the knowledge-base chunk count with a rescan button. Open is
 * bound two-way through OpenChanged, and the drawer writes it locally as well as notifying the
 * parent. SendMessage appends the user's text to Messages, sets Thinking, and posts the prompt,
 * the earlier transcript and the current page URL to the "workflow" HttpClient. The reply, an HTTP
 * error or an exception message is then appended as an assistant message. EmbeddingCount starts at
 * -1 and is loaded the first time the drawer is open, and StartIndexing reloads it after a rescan
 * request.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace FendaVio.UI.Components;

[Authorize]
public class AIAssistantDrawer : ComponentBase
{
    /// <summary>
    /// Shared by every quick-prompt button, so the class attribute is identical on each loop
    /// iteration.
    /// </summary>
    private const string QuickPromptButtonClass = "w-full p-3.5 text-left text-xs bg-surface-container-low dark:bg-[#1a1a1a] hover:bg-primary/5 rounded-2xl border border-outline-variant/10 text-on-surface-variant hover:text-primary transition-all duration-300 flex items-center justify-between group shadow-sm";

    /// <summary>
    /// Each pair is two resource keys: the first is looked up and sent as the prompt text, the
    /// second is the button label. Array order is the order the buttons appear in.
    /// </summary>
    private static readonly (string PromptKey, string TitleKey)[] QuickPrompts =
    {
        ("AIAssistant_Prompt1", "AIAssistant_Prompt1Title"),
        ("AIAssistant_Prompt2", "AIAssistant_Prompt2Title"),
        ("AIAssistant_Prompt3", "AIAssistant_Prompt3Title")
    };

    /// <summary>
    /// Forms a bind pair with OpenChanged; the component also sets Open itself when closing, so it
    /// must raise OpenChanged each time to keep the parent's value in step.
    /// </summary>
    [Parameter]
    public bool Open { get; set; }

    [Parameter]
    public EventCallback<bool> OpenChanged { get; set; }

    [Inject]
    private IStringLocalizer<SharedResource> Loc { get; set; } = default!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = default!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    [Inject]
    private IHttpClientFactory HttpClientFactory { get; set; } = default!;

    /// <summary>
    /// Updated on every keystroke by the oninput binder, so it already holds the typed text when
    /// Enter or the send button fires.
    /// </summary>
    private string InputText { get; set; } = string.Empty;
    /// <summary>
    /// The whole transcript in display order, user and assistant entries alike; everything except
    /// the newest user entry is sent as history on each request.
    /// </summary>
    private List<AiChatMessage> Messages { get; set; } = new();
    /// <summary>
    /// True while a chat request is in flight; it disables the input and send button and makes
    /// SendMessage return early.
    /// </summary>
    private bool Thinking { get; set; }
    private bool Indexing { get; set; }
    /// <summary>
    /// -1 means not loaded yet and shows the loading text; a failed load sets it to 0, which
    /// renders as a count of zero.
    /// </summary>
    private int EmbeddingCount { get; set; } = -1;

    /// <summary>
    /// Sequence numbers are fixed literals in ascending source order so the renderer can diff
    /// frames; new elements need new numbers rather than reused ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDrawer>(0);
        builder.AddComponentParameter(1, "Anchor", Anchor.Right);
        builder.AddComponentParameter(2, "Width", "420px");
        builder.AddComponentParameter(3, "Elevation", 25);
        builder.AddComponentParameter(4, "Variant", DrawerVariant.Temporary);
        builder.AddComponentParameter(5, "Class", "ai-drawer-glass");
        builder.AddComponentParameter(6, "Style", "max-width: 100vw;");
        builder.AddComponentParameter(7, "Open", Open);
        // Setting Open before raising the callback keeps the temporary drawer closed after an
        // outside click even if the parent does not bind OpenChanged.
        builder.AddComponentParameter(8, "OpenChanged", EventCallback.Factory.Create<bool>(this, async (bool value) => { Open = value; await OpenChanged.InvokeAsync(value); }));
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(10, "div");
            content.AddAttribute(11, "class", "flex flex-col h-full");

            // Header
            content.OpenElement(12, "div");
            content.AddAttribute(13, "class", "border-b border-outline-variant/10 py-4 px-6 flex items-center justify-between bg-surface-container-low/80 sticky top-0 z-50");
            content.AddAttribute(14, "style", "padding-top: calc(1rem + env(safe-area-inset-top, 0px));");
            content.OpenElement(15, "div");
            content.AddAttribute(16, "class", "flex items-center gap-3");
            content.AddMarkupContent(17, "<div class=\"w-10 h-10 rounded-2xl bg-gradient-to-br from-primary/20 to-primary/5 text-primary flex items-center justify-center shadow-sm border border-primary/10\"><span class=\"material-symbols-outlined text-[22px] font-bold text-primary animate-pulse\">auto_awesome</span></div>");
            content.OpenElement(18, "div");
            content.AddMarkupContent(19, "<h3 class=\"font-headline text-sm font-bold text-on-surface flex items-center gap-1.5\">FendaVio AI <span class=\"px-1.5 py-0.5 rounded-full bg-primary/10 text-primary text-[8px] font-bold tracking-widest uppercase\">Beta</span></h3>");
            content.OpenElement(20, "p");
            content.AddAttribute(21, "class", "text-[9px] text-on-surface-variant font-bold uppercase tracking-wider opacity-70");
            content.AddContent(22, Loc["AIAssistant_Subtitle"].Value);
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();
            content.OpenComponent<MudIconButton>(23);
            content.AddComponentParameter(24, "Icon", Icons.Material.Filled.Close);
            content.AddComponentParameter(25, "Color", Color.Default);
            content.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDrawer));
            content.AddComponentParameter(27, "Size", Size.Medium);
            content.AddComponentParameter(28, "Class", "hover:bg-surface-container-highest transition-colors relative z-50 p-3");
            content.CloseComponent();
            content.CloseElement();

            content.OpenElement(29, "div");
            content.AddAttribute(30, "class", "flex flex-col flex-grow min-h-0 justify-between bg-surface/30 backdrop-blur-md");

            // Knowledge base status, admins only
            content.OpenComponent<AuthorizeView>(31);
            content.AddComponentParameter(32, "Roles", "SuperAdmin, Admin");
            content.AddAttribute(33, "Authorized", (RenderFragment<AuthenticationState>)(context => status =>
            {
                status.OpenElement(34, "div");
                status.AddAttribute(35, "class", "px-6 py-2.5 bg-primary/5 border-b border-outline-variant/10 flex items-center justify-between text-xs text-on-surface-variant font-semibold");
                status.OpenElement(36, "div");
                status.AddAttribute(37, "class", "flex items-center gap-1.5");
                status.AddMarkupContent(38, "<span class=\"material-symbols-outlined text-[16px] text-primary\">database</span>");
                status.OpenElement(39, "span");
                status.AddContent(40, Loc["AIAssistant_KnowledgeBase"].Value);
                status.AddContent(41, " ");
                status.OpenElement(42, "strong");
                status.AddAttribute(43, "class", "text-primary");
                // With a loaded count of 42 this shows "42" followed by the localized chunks
                // label; at -1 it shows only the loading text.
                status.AddContent(44, EmbeddingCount >= 0 ? $"{EmbeddingCount} {Loc["AIAssistant_Chunks"]}" : Loc["AIAssistant_Loading"].Value);
                status.CloseElement();
                status.CloseElement();
                status.CloseElement();
                status.OpenElement(45, "div");
                status.AddAttribute(46, "class", "flex items-center gap-1");
                status.OpenComponent<MudIconButton>(47);
                status.AddComponentParameter(48, "Icon", Icons.Material.Filled.Refresh);
                status.AddComponentParameter(49, "Size", Size.Small);
                // The EventCallback re-renders the component after LoadIndexStatus finishes, which
                // is how the new count appears, because LoadIndexStatus never calls
                // StateHasChanged itself.
                status.AddComponentParameter(50, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadIndexStatus));
                status.AddAttribute(51, "title", Loc["AIAssistant_UpdateStatus"].Value);
                status.AddComponentParameter(52, "Class", "p-1 hover:bg-primary/10");
                status.CloseComponent();
                status.OpenComponent<MudButton>(53);
                status.AddComponentParameter(54, "Variant", Variant.Text);
                status.AddComponentParameter(55, "Color", Color.Primary);
                status.AddComponentParameter(56, "Size", Size.Small);
                status.AddComponentParameter(57, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StartIndexing));
                // Disabling the button while Indexing is true keeps the UI from starting a second
                // rescan before the first request returns.
                status.AddComponentParameter(58, "Disabled", Indexing);
                status.AddComponentParameter(59, "Class", "text-[10px] font-bold px-2.5 py-1 rounded-lg hover:bg-primary/10");
                status.AddAttribute(60, "ChildContent", (RenderFragment)(label =>
                    label.AddContent(61, Indexing ? Loc["AIAssistant_Indexing"].Value : Loc["AIAssistant_Rescan"].Value)));
                status.CloseComponent();
                status.CloseElement();
                status.CloseElement();
            }));
            content.CloseComponent();

            // Messages
            content.OpenElement(62, "div");
            content.AddAttribute(63, "class", "flex-grow overflow-y-auto p-6 space-y-5");
            content.AddAttribute(64, "id", "ai-chat-messages");
            // The greeting and quick prompts show only for an empty transcript, and vanish once
            // the first user message is added.
            if (Messages.Count == 0)
            {
                content.OpenElement(65, "div");
                content.AddAttribute(66, "class", "flex flex-col items-center justify-center h-full text-center space-y-6 px-4 py-12");
                content.AddMarkupContent(67, "<div class=\"w-16 h-16 rounded-[24px] bg-secondary/10 text-secondary flex items-center justify-center shadow-inner border border-secondary/5\"><span class=\"material-symbols-outlined text-[32px] font-light\">smart_toy</span></div>");
                content.OpenElement(68, "div");
                content.AddAttribute(69, "class", "space-y-2");
                content.OpenElement(70, "h4");
                content.AddAttribute(71, "class", "font-headline text-md font-extrabold text-on-surface");
                content.AddContent(72, Loc["AIAssistant_Greeting"].Value);
                content.CloseElement();
                content.OpenElement(73, "p");
                content.AddAttribute(74, "class", "text-xs text-on-surface-variant max-w-[280px] leading-relaxed");
                content.AddContent(75, Loc["AIAssistant_WelcomeMsg"].Value);
                content.CloseElement();
                content.CloseElement();
                content.OpenElement(76, "div");
                content.AddAttribute(77, "class", "w-full pt-4 space-y-2.5");
                content.OpenElement(78, "p");
                content.AddAttribute(79, "class", "text-[9px] font-bold text-on-surface-variant uppercase tracking-wider text-left pl-1 opacity-70");
                content.AddContent(80, Loc["AIAssistant_SuggestedCommands"].Value);
                content.CloseElement();
                foreach (var (promptKey, titleKey) in QuickPrompts)
                {
                    content.OpenElement(81, "button");
                    // Each foreach iteration captures its own promptKey, so each button sends its
                    // own prompt. The resource is looked up at click time and converted implicitly
                    // from LocalizedString to string.
                    content.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskQuickPrompt(Loc[promptKey])));
                    content.AddAttribute(83, "class", QuickPromptButtonClass);
                    content.OpenElement(84, "span");
                    content.AddContent(85, Loc[titleKey].Value);
                    content.CloseElement();
                    content.AddMarkupContent(86, "<span class=\"material-symbols-outlined text-[16px] opacity-0 group-hover:opacity-100 transition-all transform translate-x-[-4px] group-hover:translate-x-0\">arrow_forward</span>");
                    content.CloseElement();
                }
                content.CloseElement();
                content.CloseElement();
            }
            else
            {
                foreach (var message in Messages)
                {
                    // Only the exact role "user" is right-aligned and labelled as the user; any
                    // other role renders as the AI on the left.
                    var isUser = message.Role == "user";
                    content.OpenElement(87, "div");
                    content.AddAttribute(88, "class", "flex flex-col " + (isUser ? "items-end" : "items-start") + " space-y-1 animate-fade-in");
                    content.OpenElement(89, "div");
                    content.AddAttribute(90, "class", "text-[9px] font-bold text-on-surface-variant uppercase tracking-wider px-2 opacity-60");
                    content.AddContent(91, isUser ? Loc["AIAssistant_You"].ToString() : "FendaVio AI");
                    content.CloseElement();
                    content.OpenElement(92, "div");
                    content.AddAttribute(93, "class", "max-w-[85%] px-4 py-3 rounded-2xl text-xs shadow-sm whitespace-pre-wrap leading-relaxed " + (isUser ? "bg-primary text-on-primary rounded-tr-sm" : "bg-surface-container-high dark:bg-[#252525] text-on-surface rounded-tl-sm border border-outline-variant/5"));
                    // AddContent writes the reply as encoded text, so any markup in it appears
                    // literally; the pre-wrap class keeps its line breaks.
                    content.AddContent(94, message.Content);
                    content.CloseElement();
                    content.CloseElement();
                }
            }
            // The typing indicator is drawn after the last message for as long as a request is
            // pending.
            if (Thinking)
            {
                content.AddMarkupContent(95, "<div class=\"flex flex-col items-start space-y-1 animate-pulse\"><div class=\"text-[9px] font-bold text-on-surface-variant uppercase tracking-wider px-2 opacity-60\">FendaVio AI</div><div class=\"px-5 py-4 rounded-2xl rounded-tl-sm bg-surface-container-high dark:bg-[#252525] text-on-surface border border-outline-variant/5 flex items-center gap-1.5\"><div class=\"w-1.5 h-1.5 bg-primary rounded-full animate-bounce\"></div><div class=\"w-1.5 h-1.5 bg-primary rounded-full animate-bounce [animation-delay:0.2s]\"></div><div class=\"w-1.5 h-1.5 bg-primary rounded-full animate-bounce [animation-delay:0.4s]\"></div></div></div>");
            }
            content.CloseElement();

            // Input
            content.OpenElement(96, "div");
            content.AddAttribute(97, "class", "p-4 border-t border-outline-variant/10 bg-surface-container-low/80 backdrop-blur-md");
            content.AddAttribute(98, "style", "padding-bottom: calc(1rem + env(safe-area-inset-bottom, 0px));");
            content.OpenElement(99, "div");
            content.AddAttribute(100, "class", "flex items-center gap-2 relative");
            content.OpenElement(101, "input");
            content.AddAttribute(102, "type", "text");
            // Enter sends through the same SendMessage path as the button, so its guards apply to
            // both.
            content.AddAttribute(103, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyPress));
            content.AddAttribute(104, "placeholder", Loc["AIAssistant_Placeholder"].Value);
            content.AddAttribute(105, "disabled", Thinking);
            content.AddAttribute(106, "class", "flex-grow bg-surface-container-lowest dark:bg-[#121212] text-on-surface placeholder-on-surface-variant/40 border border-outline-variant/20 rounded-xl px-4 py-3 text-xs focus:outline-none focus:border-primary/50 transition-colors shadow-inner");
            // Together with the binder and SetUpdatesAttributeName, this is the hand-written form
            // of binding on oninput. It tells the renderer the browser changes value, so typing is
            // not overwritten by a re-render.
            content.AddAttribute(107, "value", BindConverter.FormatValue(InputText));
            content.AddAttribute(108, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => InputText = value, InputText));
            content.SetUpdatesAttributeName("value");
            content.CloseElement();
            content.OpenElement(109, "button");
            content.AddAttribute(110, "type", "button");
            content.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendMessage));
            // The button is disabled for blank input or a pending request. SendMessage repeats
            // both checks because the Enter key path does not go through the button.
            content.AddAttribute(112, "disabled", Thinking || string.IsNullOrWhiteSpace(InputText));
            content.AddAttribute(113, "class", "w-10 h-10 rounded-xl bg-primary text-on-primary hover:brightness-110 active:scale-95 transition-all flex items-center justify-center shadow-md disabled:opacity-40 shrink-0");
            content.AddMarkupContent(114, "<span class=\"material-symbols-outlined text-[18px]\">send</span>");
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();

            content.CloseElement();
            content.CloseElement();
        }));
        builder.CloseComponent();
        // The markup emitted after the drawer defines the glass drawer class and the fade-in
        // animation used on every message bubble.
        builder.AddMarkupContent(115, "<style>\n    .ai-drawer-glass {\n        background: rgba(var(--mud-palette-surface-rgb), 0.75) !important;\n        backdrop-filter: blur(16px) !important;\n        border-left: 1px solid rgba(var(--mud-palette-outline-variant-rgb), 0.1) !important;\n        box-shadow: -10px 0 30px rgba(0, 0, 0, 0.05) !important;\n        max-width: 100vw !important;\n    }\n\n    .animate-fade-in {\n        animation: fadeIn 0.25s ease-out forwards;\n    }\n\n    @keyframes fadeIn {\n        from { opacity: 0; transform: translateY(4px); }\n        to { opacity: 1; transform: translateY(0); }\n    }\n</style>");
    }

    /// <summary>
    /// The status is fetched only while Open is true and EmbeddingCount is still -1. After a
    /// success or a failure (which sets 0), reopening does not fetch it again, and only the refresh
    /// or rescan buttons reload it. A null response leaves -1, so it is retried on the next
    /// parameter set.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (Open && EmbeddingCount == -1)
        {
            await LoadIndexStatus();
        }
    }

    private async Task CloseDrawer()
    {
        Open = false;
        await OpenChanged.InvokeAsync(Open);
    }

    private async Task SendMessage()
    {
        // Returns early for blank text or while a request is pending, so a double Enter press
        // cannot send twice.
        if (string.IsNullOrWhiteSpace(InputText) || Thinking)
            return;

        var userMsg = InputText;
        // The box is cleared and the render forced before the first await, so the user's message
        // and the thinking indicator show while the request runs.
        InputText = string.Empty;

        Messages.Add(new AiChatMessage { Role = "user", Content = userMsg });
        Thinking = true;
        StateHasChanged();

        try
        {
            // Relative paths below resolve against whatever base address the "workflow" named
            // client is registered with.
            var client = HttpClientFactory.CreateClient("workflow");
            var req = new AiPromptRequest
            {
                Prompt = userMsg,
                Model = "custom",
                ContextUrl = NavigationManager.Uri,
                ChatHistory = Messages.Take(Messages.Count - 1).ToList()
            };

            var response = await client.PostAsJsonAsync("api/ai/process", req);
            if (response.IsSuccessStatusCode)
            {
                // A null body or a null Response field falls back to the localized empty-response
                // text.
                var result = await response.Content.ReadFromJsonAsync<AiPromptResponse>();
                Messages.Add(new AiChatMessage
                {
                    Role = "assistant",
                    Content = result?.Response ?? Loc["AIAssistant_EmptyResponse"].ToString()
                });
            }
            else
            {
                // For a non-success status, the chat shows the status code name and the raw
                // response body between two localized fragments.
                var errContent = await response.Content.ReadAsStringAsync();
                Messages.Add(new AiChatMessage
                {
                    Role = "assistant",
                    Content = $"{Loc["AIAssistant_ErrorPrefix"]}{response.StatusCode}{Loc["AIAssistant_ErrorDetail"]}{errContent}"
                });
            }
        }
        catch (Exception ex)
        {
            Messages.Add(new AiChatMessage
            {
                Role = "assistant",
                Content = $"{Loc["AIAssistant_ConnError"]}{ex.Message}"
            });
        }
        finally
        {
            // Runs on every path, so the input re-enables even after a failure.
            Thinking = false;
            StateHasChanged();
        }
    }

    private async Task HandleKeyPress(KeyboardEventArgs e)
    {
        // Only the key value "Enter" sends; modifiers are not checked, so Shift+Enter sends too.
        if (e.Key == "Enter")
        {
            await SendMessage();
        }
    }

    /// <summary>
    /// The chosen prompt is put in InputText so it goes through SendMessage's guards and clearing
    /// like typed input.
    /// </summary>
    private async Task AskQuickPrompt(string promptText)
    {
        InputText = promptText;
        await SendMessage();
    }

    private async Task LoadIndexStatus()
    {
        // Failures are swallowed into a count of 0 rather than a message. When called from
        // OnParametersSetAsync, the lifecycle render after the task shows the new value.
        try
        {
            var client = HttpClientFactory.CreateClient("workflow");
            var stats = await client.GetFromJsonAsync<IndexStatusResponse>("api/ai/index-status");
            if (stats != null)
            {
                EmbeddingCount = stats.TotalChunks;
            }
        }
        catch (Exception)
        {
            EmbeddingCount = 0;
        }
    }

    private async Task StartIndexing()
    {
        // Set before the first await, so the button is disabled as soon as the click handler's
        // first render happens.
        Indexing = true;
        Snackbar.Add(Loc["AIAssistant_IndexingStarted"], Severity.Info);

        try
        {
            var client = HttpClientFactory.CreateClient("workflow");
            // Posts with no body; success and failure are reported only through snackbars, never
            // in the chat transcript.
            var response = await client.PostAsync("api/ai/index-codebase", null);

            if (response.IsSuccessStatusCode)
            {
                Snackbar.Add(Loc["AIAssistant_IndexingSuccess"], Severity.Success);
            }
            else
            {
                Snackbar.Add(Loc["AIAssistant_IndexingFailed"], Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"{Loc["AIAssistant_IndexingErrorPrefix"]}{ex.Message}", Severity.Error);
        }
        finally
        {
            // Indexing is cleared before the wait, and the count is read again 3000 ms after the
            // request ends, whether it succeeded or failed.
            Indexing = false;
            await Task.Delay(3000);
            await LoadIndexStatus();
        }
    }

    /// <summary>
    /// Only TotalChunks is read from the status JSON, and other fields are ignored.
    /// GetFromJsonAsync uses web defaults, so a camel-case "totalChunks" property matches.
    /// </summary>
    private class IndexStatusResponse
    {
        public int TotalChunks { get; set; }
    }
}
