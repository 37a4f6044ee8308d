// Browser helpers that the UI's components call through IJSRuntime.

// RichTextEditor: a Quill editor (lib/quill, loaded by the host page) in the element; user edits go back as HTML.
window.initializeQuill = (element, dotNetHelper, value, placeholder) => {
    if (!element || !window.Quill) return;
    const quill = new Quill(element, { theme: 'snow', placeholder: placeholder || '' });
    if (value) quill.clipboard.dangerouslyPasteHTML(value);
    quill.on('text-change', (delta, old, source) => {
        if (source === 'user') dotNetHelper.invokeMethodAsync('OnContentChanged', quill.root.innerHTML);
    });
};

// TaskDetail: opens a form file kept as a data URL (browsers refuse to navigate to data: URLs, so through a blob).
window.openBase64DataUrl = (dataUrl) => {
    const comma = dataUrl.indexOf(',');
    const type = (dataUrl.slice(5, comma).split(';')[0]) || 'application/octet-stream';
    const bytes = Uint8Array.from(atob(dataUrl.slice(comma + 1)), c => c.charCodeAt(0));
    window.open(URL.createObjectURL(new Blob([bytes], { type })), '_blank');
};
