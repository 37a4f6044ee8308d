/*
 * Hosts a rich text editor that is created by a global JavaScript function, initializeQuill. In
 * read-only mode it only renders Value as HTML. Otherwise it renders an empty div and, after the
 * first render, hands that element, a .NET callback reference, the initial Value and the
 * Placeholder to JavaScript. The script reports edits by calling OnContentChanged with the current
 * HTML, which updates Value and raises ValueChanged. Dispose releases the callback reference.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using FendaVio.Shared.Resources;

namespace FendaVio.UI.Components.Common;

[Authorize]
public class RichTextEditor : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = null!;

    [Parameter]
    public string Value { get; set; } = "";

    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    [Parameter]
    public string Placeholder { get; set; } = "Metin girin...";

    [Parameter]
    public bool ReadOnly { get; set; } = false;

    private ElementReference _editorRef;
    /// <summary>
    /// Lets JavaScript call OnContentChanged on this instance. It is created once and released in
    /// Dispose.
    /// </summary>
    private DotNetObjectReference<RichTextEditor>? _dotNetHelper;
    /// <summary>
    /// Becomes true only after initializeQuill has returned.
    /// </summary>
    private bool _isInitialized = false;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rich-text-editor-wrapper");
        if (ReadOnly)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "rich-text-readonly p-3 border rounded-xl bg-surface-container-highest/5 border-outline-variant/10 text-on-surface");
            builder.AddAttribute(4, "style", "min-height: 100px;");
            // MarkupString makes Blazor insert Value as HTML rather than as escaped text.
            builder.AddContent(5, new MarkupString(Value));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "rich-text-editor bg-surface-container-lowest text-on-surface border border-outline-variant/10 rounded-xl");
            builder.AddAttribute(8, "style", "min-height: 150px;");
            // The reference is filled in during rendering, so it is only usable from
            // OnAfterRenderAsync, which is why the editor is set up there.
            builder.AddElementReferenceCapture(9, value => _editorRef = value);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Setup runs only on the first render. A component that first renders with ReadOnly true
        // never gets an editor, even if ReadOnly later becomes false.
        if (firstRender && !ReadOnly)
        {
            _dotNetHelper = DotNetObjectReference.Create(this);
            
            await JSRuntime.InvokeVoidAsync("initializeQuill", 
                _editorRef, 
                _dotNetHelper, 
                Value, 
                Placeholder);
            
            _isInitialized = true;
        }
    }

    [JSInvokable]
    public async Task OnContentChanged(string htmlContent)
    {
        // Skips the update when JavaScript reports HTML identical to Value, so the parent is not
        // notified of a change that did not happen.
        if (Value != htmlContent)
        {
            Value = htmlContent;
            await ValueChanged.InvokeAsync(htmlContent);
        }
    }

    public void Dispose()
    {
        // The null check covers read-only instances, which never created the reference.
        _dotNetHelper?.Dispose();
    }
}
