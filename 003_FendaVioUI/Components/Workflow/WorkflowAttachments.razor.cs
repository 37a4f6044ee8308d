/*
 * Shows the files attached to one workflow instance, and lets the user upload, open and delete
 * them through the "workflow" named HttpClient. The render tree is built by hand. Whenever
 * parameters are set with a non-empty InstanceId, LoadAttachments fetches the list into
 * Attachments. Rendering shows a loading message while Attachments is null, an empty message for
 * an empty list, and otherwise one row per file. Upload and delete report results as toasts and
 * refetch the list on success. Deletion first awaits the ConfirmDialog captured during rendering.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using FendaVio.Shared;
using FendaVio.Shared.Dtos;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using FendaVio.Shared.Resources;
using Microsoft.Extensions.Localization;

namespace FendaVio.UI.Components.Workflow;

[Authorize]
public class WorkflowAttachments : ComponentBase
{
    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes. It serves both as the early size check and as the limit
    /// passed to OpenReadStream, which otherwise applies its own smaller default and throws past
    /// it.
    /// </summary>
    private const long MaxFileSize = 10 * 1024 * 1024;

    private const string UploadIcon = Icons.Material.Filled.CloudUpload;
    private const string FileIcon = Icons.Material.Filled.InsertDriveFile;
    private const string DeleteIcon = Icons.Material.Filled.Delete;

    [Parameter] public Guid InstanceId { get; set; }
    [Parameter] public string Style { get; set; } = "max-height: 300px;";
    
    [Inject] private FendaVio.UI.Services.IDeviceService DeviceService { get; set; } = default!;
    [Inject] private FendaVio.UI.Services.ToastService Toast { get; set; } = default!;
    [Inject] private IHttpClientFactory ClientFactory { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;

    /// <summary>
    /// Null means no list has been loaded: either before the first fetch, when InstanceId is empty,
    /// or when every fetch so far has failed. RenderAttachmentItems shows the loading message in
    /// that state.
    /// </summary>
    private List<WorkflowAttachmentDto>? Attachments;
    /// <summary>
    /// Assigned by the reference capture at the end of BuildRenderTree, so it is only usable after
    /// the first render, which always precedes any delete click.
    /// </summary>
    private ConfirmDialog _confirmDialog = default!;

    /// <summary>
    /// Sequence numbers are fixed literals so the diffing matches the same frames on every render;
    /// renumbering them changes how existing UI state is preserved.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex justify-space-between align-center mb-3");

        builder.OpenComponent<MudText>(2);
        builder.AddComponentParameter(3, "Typo", Typo.subtitle1);
        builder.AddComponentParameter(4, "Class", "fw-bold");
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Yüklü Dosyalar")));
        builder.CloseComponent();

        // The real file input is hidden. The MudButton below renders as a label whose for
        // attribute points at this input's id, so clicking the button opens the file picker, and
        // choosing a file fires UploadFile.
        builder.OpenElement(6, "div");
        builder.OpenComponent<InputFile>(7);
        builder.AddComponentParameter(8, "id", "workflowFileInput");
        builder.AddComponentParameter(9, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, UploadFile));
        builder.AddComponentParameter(10, "style", "display: none;");
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(11);
        builder.AddComponentParameter(12, "HtmlTag", "label");
        builder.AddComponentParameter(13, "for", "workflowFileInput");
        builder.AddComponentParameter(14, "Variant", Variant.Filled);
        builder.AddComponentParameter(15, "Color", Color.Primary);
        builder.AddComponentParameter(16, "StartIcon", UploadIcon);
        builder.AddComponentParameter(17, "Size", Size.Small);
        builder.AddComponentParameter(18, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Yükle")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<MudPaper>(19);
        builder.AddComponentParameter(20, "Elevation", 0);
        builder.AddComponentParameter(21, "Outlined", true);
        builder.AddComponentParameter(22, "Class", "pa-0 overflow-auto");
        // The caller's Style is appended after the fixed background rule. With the default value,
        // the list stops growing at 300px and overflow-auto scrolls the rest.
        builder.AddComponentParameter(23, "Style", "background-color: transparent; " + Style);
        builder.AddComponentParameter(24, "ChildContent", (RenderFragment)RenderAttachmentList);
        builder.CloseComponent();

        builder.OpenComponent<ConfirmDialog>(25);
        builder.AddComponentReferenceCapture(26, value => _confirmDialog = (ConfirmDialog)value);
        builder.CloseComponent();
    }

    private void RenderAttachmentList(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudList<string>>(0);
        builder.AddComponentParameter(1, "Dense", true);
        builder.AddComponentParameter(2, "Class", "pa-0");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)RenderAttachmentItems);
        builder.CloseComponent();
    }

    private void RenderAttachmentItems(RenderTreeBuilder builder)
    {
        if (Attachments == null)
        {
            RenderMessageItem(builder, "Yükleniyor...");
            return;
        }

        if (!Attachments.Any())
        {
            RenderMessageItem(builder, "Dosya yok.");
            return;
        }

        // Each row's fragment closes over its own file, so that row's open and delete handlers act
        // on its Id.
        foreach (var file in Attachments)
        {
            builder.OpenComponent<MudListItem<string>>(10);
            builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(item => RenderAttachment(item, file)));
            builder.CloseComponent();
        }
    }

    private static void RenderMessageItem(RenderTreeBuilder builder, string message)
    {
        builder.OpenComponent<MudListItem<string>>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudText>(0);
            item.AddComponentParameter(1, "Typo", Typo.body2);
            item.AddComponentParameter(2, "Color", Color.Secondary);
            item.AddComponentParameter(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, message)));
            item.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderAttachment(RenderTreeBuilder builder, WorkflowAttachmentDto file)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex justify-space-between align-center w-100");

        builder.OpenElement(2, "div");
        // The 180px cap with ellipsis keeps long file names from pushing the delete button aside;
        // the full name remains in the link's title tooltip.
        builder.AddAttribute(3, "style", "overflow: hidden; text-overflow: ellipsis; white-space: nowrap; max-width: 180px;");

        builder.OpenElement(4, "a");
        // The href does nothing by itself; the preventDefault on onclick below stops the browser
        // acting on the link, so only OpenAttachment runs.
        builder.AddAttribute(5, "href", "javascript:void(0)");
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAttachment(file.Id)));
        builder.AddEventPreventDefaultAttribute(7, "onclick", true);
        builder.AddAttribute(8, "class", "mud-typography mud-typography-body2 mud-primary-text text-decoration-none fw-bold");
        builder.AddAttribute(9, "title", file.FileName);
        builder.OpenComponent<MudIcon>(10);
        builder.AddComponentParameter(11, "Icon", FileIcon);
        builder.AddComponentParameter(12, "Size", Size.Small);
        builder.AddComponentParameter(13, "Class", "mr-1");
        builder.CloseComponent();
        builder.AddContent(14, file.FileName);
        builder.CloseElement();

        builder.OpenComponent<MudText>(15);
        builder.AddComponentParameter(16, "Typo", Typo.caption);
        builder.AddComponentParameter(17, "Color", Color.Secondary);
        builder.AddComponentParameter(18, "Class", "d-block mt-1");
        builder.AddComponentParameter(19, "ChildContent", (RenderFragment)(info =>
        {
            info.AddContent(0, file.UploadedBy);
            info.AddContent(1, " • ");
            // Shown in the local time zone as day.month hour:minute, with no year.
            info.AddContent(2, file.UploadedAt.ToLocalTime().ToString("dd.MM HH:mm"));
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<MudIconButton>(20);
        builder.AddComponentParameter(21, "Icon", DeleteIcon);
        builder.AddComponentParameter(22, "Color", Color.Error);
        builder.AddComponentParameter(23, "Size", Size.Small);
        builder.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAttachment(file.Id)));
        builder.AddComponentParameter(25, "title", "Sil");
        builder.CloseComponent();

        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // An empty InstanceId skips loading and leaves Attachments null. This runs on every
        // parameter update, so a change to Style alone also refetches the list.
        if (InstanceId != Guid.Empty)
        {
            await LoadAttachments();
        }
    }

    private async Task OpenAttachment(Guid fileId)
    {
        var client = ClientFactory.CreateClient("workflow");
        // The relative path is resolved against the named client's BaseAddress, which must be
        // configured. The resulting absolute URL goes to the device service instead of being
        // fetched through HttpClient.
        await DeviceService.OpenUrlAsync(new Uri(client.BaseAddress!, $"api/attachments/{fileId}").ToString());
    }

    private async Task LoadAttachments()
    {
        try
        {
            var client = ClientFactory.CreateClient("workflow");
            // A JSON body of null also sets Attachments back to null, which shows the loading
            // message again.
            Attachments = await client.GetFromJsonAsync<List<WorkflowAttachmentDto>>($"/api/attachments/instance/{InstanceId}");
        }
        catch (Exception ex)
        {
            // Failures are only logged, and Attachments keeps its previous value.
            Console.WriteLine("Attachment load error: " + ex.Message);
        }
    }

    private async Task UploadFile(InputFileChangeEventArgs e)
    {
        var file = e.File;
        if (file == null) return;

        // Checked before any bytes are read. For example, a 12 MB file gets an error toast and
        // nothing is sent.
        if (file.Size > MaxFileSize)
        {
            Toast.ShowError("Dosya boyutu 10MB'dan büyük olamaz.");
            return;
        }

        try
        {
            var content = new MultipartFormDataContent();
            var fileContent = new StreamContent(file.OpenReadStream(MaxFileSize));
            // Browsers may report an empty type for unknown files, so the generic binary type is
            // used in that case.
            var contentType = string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType;
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            // Sent as the multipart field "file" with the original file name.
            content.Add(fileContent, "file", file.Name);

            var user = (await AuthStateProvider.GetAuthenticationStateAsync()).User;
            // Uploader identity falls back from the email claim to the identity name, then to an
            // empty string. It is escaped before being placed in the query string.
            var email = user.FindFirst(System.Security.Claims.ClaimTypes.Email)?.Value ?? user.Identity?.Name ?? "";
            var client = ClientFactory.CreateClient("workflow");
            var response = await client.PostAsync($"/api/attachments/instance/{InstanceId}?uploadedBy={Uri.EscapeDataString(email)}", content);
            if (response.IsSuccessStatusCode)
            {
                Toast.ShowSuccess("Dosya yüklendi.");
                await LoadAttachments();
                return;
            }

            // A non-success status or an exception only toasts; the list is not reloaded.
            Toast.ShowError("Dosya yüklenemedi.");
        }
        catch (Exception ex)
        {
            Toast.ShowError("Hata: " + ex.Message);
        }
    }

    private async Task DeleteAttachment(Guid id)
    {
        // Returns false when the user cancels, in which case nothing is sent.
        if (!await _confirmDialog.ShowAsync("Dosyayı Sil", "Bu dosyayı silmek istediğinize emin misiniz?", "Sil", "İptal"))
        {
            return;
        }

        try
        {
            var client = ClientFactory.CreateClient("workflow");
            var response = await client.DeleteAsync($"/api/attachments/{id}");
            if (response.IsSuccessStatusCode)
            {
                Toast.ShowSuccess("Dosya silindi.");
                await LoadAttachments();
                return;
            }

            Toast.ShowError("Dosya silinemedi.");
        }
        catch (Exception ex)
        {
            Toast.ShowError("Hata: " + ex.Message);
        }
    }
}
