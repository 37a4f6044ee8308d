/*
 * Renders a color field made of a clickable swatch, a text box holding the hex string, a hidden
 * native color input and a picker button. The swatch and the button both run TogglePicker, which
 * clicks the hidden input through JavaScript so the browser's color dialog opens. A color picked
 * there always becomes the new Value. Typed text only becomes the new Value when it passes a
 * simple hex-shape check. Each accepted change sets Value locally and raises ValueChanged, so a
 * parent can bind the value two-way.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using FendaVio.Shared.Resources;

namespace FendaVio.UI.Components.Common;

[Authorize]
public class ColorPickerField : ComponentBase
{
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = null!;

    [Parameter] public string Value { get; set; } = "#000000";
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public string Label { get; set; } = "";

    /// <summary>
    /// A fresh random id per instance lets several pickers on one page each click their own hidden
    /// input. The "N" format gives 32 hex digits without hyphens, so the id is "cp_" plus 32
    /// characters.
    /// </summary>
    private string _inputId = "cp_" + Guid.NewGuid().ToString("N");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "color-field-container");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "w-10 h-10 rounded-lg border-2 border-white shadow-md shrink-0 cursor-pointer hover:scale-105 transition-transform");
        // The swatch color is the raw Value string placed into the style, so it shows whatever
        // text Value currently holds.
        builder.AddAttribute(4, "style", "background-color: " + Value);
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePicker));
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n    ");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "flex-1 min-w-0");
        builder.OpenElement(9, "label");
        builder.AddAttribute(10, "class", "text-[11px] font-bold text-on-surface-variant uppercase tracking-wider block mb-0.5");
        builder.AddContent(11, Label);
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n        ");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "flex items-center gap-2");
        builder.OpenElement(15, "input");
        builder.AddAttribute(16, "type", "text");
        builder.AddAttribute(17, "value", Value);
        builder.AddAttribute(18, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnTextChanged));
        builder.AddAttribute(19, "class", "w-full bg-transparent text-sm font-mono font-bold text-on-surface border-none outline-none p-0");
        // Nine characters matches the longest form OnTextChanged accepts, such as "#RRGGBBAA".
        builder.AddAttribute(20, "maxlength", "9");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n    ");
        builder.OpenElement(22, "input");
        builder.AddAttribute(23, "type", "color");
        builder.AddAttribute(24, "id", _inputId);
        builder.AddAttribute(25, "value", Value);
        builder.AddAttribute(26, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnColorInputChanged));
        // The color input is kept in the page but shrunk to zero size and made transparent, so
        // TogglePicker still has an element to click while the user sees only the swatch and the
        // button.
        builder.AddAttribute(27, "class", "w-0 h-0 opacity-0 absolute");
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n    ");
        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "class", "w-8 h-8 rounded-lg flex items-center justify-center text-on-surface-variant/50 hover:text-primary hover:bg-primary/10 transition-all shrink-0");
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePicker));
        builder.AddMarkupContent(32, "<span class=\"material-symbols-outlined text-[18px]\">colorize</span>");
        builder.CloseElement();
        builder.CloseElement();
    }

    private async Task TogglePicker()
    {
        // Builds a script string containing this instance's id and runs it through JavaScript
        // eval. The resulting pick comes back through OnColorInputChanged.
        await JSRuntime.InvokeVoidAsync("eval", $"document.getElementById('{_inputId}').click()");
    }

    private async Task OnColorInputChanged(ChangeEventArgs e)
    {
        // A null event value falls back to black. Value is assigned before the callback so the
        // swatch and text show the new color on the next render even if the parent does not pass
        // it back.
        var val = e.Value?.ToString() ?? "#000000";
        Value = val;
        await ValueChanged.InvokeAsync(val);
    }

    private async Task OnTextChanged(ChangeEventArgs e)
    {
        var val = e.Value?.ToString() ?? "#000000";
        // Only the leading '#' and the total length are checked, not the characters themselves.
        // For example, "#fff" (4) and "#ff8800" (7) are accepted, while "#ff88" (5) or "ff8800"
        // (no '#') are ignored, leaving Value and ValueChanged untouched.
        if (val.StartsWith("#") && (val.Length == 4 || val.Length == 7 || val.Length == 9))
        {
            Value = val;
            await ValueChanged.InvokeAsync(val);
        }
    }
}
