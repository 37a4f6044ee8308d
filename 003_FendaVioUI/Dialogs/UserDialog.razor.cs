/*
 * Renders, entirely through hand-written RenderTreeBuilder calls, a MudBlazor dialog that creates
 * a user or edits an existing one. The input fields write straight into the User parameter's
 * properties. Phone and password live in local fields until submit, and the photo is a data-URI
 * preview plus pending bytes, filled either by a file upload or by a snapshot from a JavaScript
 * camera module. Department, title and position suggestions come from Definitions, and manager
 * suggestions come from AllUsers. Submit validates the captured MudForm, sends a PUT or POST
 * through the "identity" HttpClient, shows the server's errors in the action bar or closes the
 * dialog, and DisposeAsync stops the camera and releases the module.
 */
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using FendaVio.Shared.Dtos;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Localization;
using FendaVio.Shared.Resources;

namespace FendaVio.UI.Dialogs;

[Authorize]
public class UserDialog : ComponentBase, IAsyncDisposable
{
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    /// <summary>
    /// Submit asks this factory for the named client "identity", so that client's registration
    /// supplies the base address the relative "/api/users" routes resolve against.
    /// </summary>
    [Inject] private IHttpClientFactory ClientFactory { get; set; } = null!;
    /// <summary>
    /// Used to load the camera JavaScript module on demand; the module reference is cached in
    /// _cameraModule.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Supplied by the dialog service that hosts this component; Cancel and a successful Submit end
    /// the dialog through it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>
    /// Controls the header icon and title, whether the email field is disabled, whether the
    /// password field appears at all, and whether Submit sends a PUT with the edit payload or a
    /// POST with the create payload.
    /// </summary>
    [Parameter] public bool IsEditMode { get; set; }
    /// <summary>
    /// The field bindings assign into this object's properties as the user types, and Submit also
    /// writes PhoneNumber and ProfilePicture into it before serializing.
    /// </summary>
    [Parameter] public UserDto User { get; set; } = new();
    /// <summary>
    /// Each entry's Type picks which autocomplete it feeds ("Department", "Title" or "Position",
    /// matched case-insensitively) and its Name is the suggestion text.
    /// </summary>
    [Parameter] public List<OrganizationDefinitionDto> Definitions { get; set; } = new();
    /// <summary>
    /// Candidates for the manager picker; SelectedManager also resolves the current ManagerId
    /// against this list.
    /// </summary>
    [Parameter] public List<UserDto> AllUsers { get; set; } = new();
    /// <summary>
    /// Awaited after a successful save and before the dialog closes, so the caller's handler
    /// finishes while the dialog is still open.
    /// </summary>
    [Parameter] public EventCallback OnSaved { get; set; }

    /// <summary>
    /// Sequence numbers are fixed literals per source position, which is what the Blazor diff uses
    /// to match old and new frames; they must stay constant and must not be computed or reordered
    /// when the markup changes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "rounded-3xl overflow-hidden border border-outline-variant/10 shadow-2xl bg-surface-container-low dark:bg-[#121212]");
        // Each named RenderFragment slot of MudDialog gets a method group that renders into the
        // builder MudDialog hands it.
        builder.AddAttribute(2, "TitleContent", (RenderFragment)RenderTitleContent);
        builder.AddAttribute(20, "DialogContent", (RenderFragment)RenderDialogContent);
        builder.AddAttribute(298, "DialogActions", (RenderFragment)RenderDialogActions);
        builder.CloseComponent();
    }

    private void RenderTitleContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "px-6 py-5 border-b border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a] flex items-center justify-between");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "flex items-center gap-2.5");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "material-symbols-outlined text-primary text-[20px]");
        // The same IsEditMode flag picks both the Material Symbols ligature and the localized
        // title.
        builder.AddContent(9, IsEditMode ? "edit_square" : "person_add");
        builder.CloseElement();
        builder.OpenElement(11, "h2");
        builder.AddAttribute(12, "class", "font-headline text-sm font-bold text-on-surface uppercase tracking-wider");
        builder.AddContent(13, IsEditMode ? Loc["Users_EditDialogTitle"].Value : Loc["Users_CreateDialogTitle"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "type", "button");
        // The header close button uses the same Cancel path as the footer Cancel button, so both
        // produce a cancelled dialog result.
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(18, "class", "w-8 h-8 rounded-full hover:bg-surface-container-high dark:hover:bg-[#2c2c2c] flex items-center justify-center transition-all text-on-surface-variant hover:scale-105 active:scale-95");
        builder.AddMarkupContent(19, "<span class=\"material-symbols-outlined text-[18px]\">close</span>");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudForm>(21);
        // IsValid and Errors are bound both ways into success and errors; Submit decides using
        // form.IsValid after calling Validate rather than reading success.
        builder.AddComponentParameter(22, "IsValid", success);
        builder.AddComponentParameter(23, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => success = value));
        builder.AddComponentParameter(24, "Errors", errors);
        builder.AddComponentParameter(25, "ErrorsChanged", EventCallback.Factory.Create<string[]>(this, value => errors = value));
        builder.AddAttribute(26, "ChildContent", (RenderFragment)(formContent =>
        {
            formContent.OpenComponent<MudGrid>(27);
            formContent.AddComponentParameter(28, "Class", "pa-2");
            formContent.AddAttribute(29, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(30);
                grid.AddComponentParameter(31, "xs", 12);
                grid.AddComponentParameter(32, "md", 4);
                grid.AddComponentParameter(33, "Class", "d-flex flex-column align-center md:border-r border-outline-variant/10 pa-4 gap-4");
                // The grid splits into a photo column (full width, four of twelve columns from md
                // up) and a details column (eight of twelve).
                grid.AddAttribute(34, "ChildContent", (RenderFragment)RenderPhotoColumn);
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(85);
                grid.AddComponentParameter(86, "xs", 12);
                grid.AddComponentParameter(87, "md", 8);
                grid.AddComponentParameter(88, "Class", "pa-4");
                grid.AddAttribute(89, "ChildContent", (RenderFragment)RenderDetailsColumn);
                grid.CloseComponent();
            }));
            formContent.CloseComponent();
        }));
        // The captured reference is assigned after the form component is created, so form is set
        // by the time any button click can reach Submit.
        builder.AddComponentReferenceCapture(297, value => form = (MudForm)value);
        builder.CloseComponent();
    }

    private void RenderPhotoColumn(RenderTreeBuilder builder)
    {
        // PreviewImage is a full data URI; it is seeded in OnInitialized and replaced by an upload
        // or a camera snapshot, and ClearPhoto sets it back to null.
        if (PreviewImage != null)
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "p-2 border border-outline-variant/10 rounded-3xl bg-surface-container-lowest dark:bg-[#1e1e1e] shadow-md transition-transform duration-300 hover:scale-[1.01]");
            builder.OpenComponent<MudImage>(37);
            builder.AddComponentParameter(38, "Src", PreviewImage);
            builder.AddComponentParameter(39, "Alt", Loc["UserDialog_ProfilePhotoAlt"].Value);
            builder.AddComponentParameter(40, "Class", "rounded-2xl");
            builder.AddComponentParameter(41, "Style", "max-height: 180px; max-width: 100%; object-fit: cover;");
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            // Placeholder box shown when there is no photo to preview.
            builder.AddMarkupContent(42, "<div class=\"d-flex align-center justify-center rounded-3xl border border-dashed border-outline-variant/20 bg-surface-container-lowest dark:bg-[#1e1e1e] shadow-inner\" style=\"width: 150px; height: 150px;\"><span class=\"material-symbols-outlined text-[48px] text-on-surface-variant/40\">person</span></div>");
        }

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "flex flex-col gap-2 w-full mt-2");

        // The video element exists only while the camera is active; its id "cameraFeed" is the
        // same id passed to startCamera, stopCamera and takeSnapshot, so StartCamera must render
        // it before calling the module.
        if (IsCameraActive)
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "w-full rounded-2xl overflow-hidden border border-outline-variant/20 shadow-inner bg-surface-container-lowest dark:bg-[#1a1a1a] relative mt-1 mb-2");
            builder.AddMarkupContent(47, "<video id=\"cameraFeed\" style=\"width: 100%; display: block;\" autoplay muted></video>");
            builder.OpenElement(48, "button");
            builder.AddAttribute(49, "type", "button");
            // The shutter button sits inside the video container, so it is available only while
            // the feed is shown.
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CapturePhoto));
            builder.AddAttribute(51, "class", "absolute bottom-3 left-1/2 -translate-x-1/2 w-10 h-10 rounded-full bg-error text-white flex items-center justify-center shadow-lg transition-all duration-300 hover:scale-110 active:scale-95 z-20");
            builder.AddAttribute(52, "title", Loc["Btn_TakePhoto"].Value);
            builder.AddMarkupContent(53, "<span class=\"material-symbols-outlined text-[20px]\">camera</span>");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Only the extensions in Accept are offered by the picker; the chosen file is turned into
        // a JPEG in HandleFileSelected.
        builder.OpenComponent<MudFileUpload<IBrowserFile>>(54);
        builder.AddComponentParameter(55, "Accept", ".jpg, .jpeg, .png");
        builder.AddComponentParameter(56, "FilesChanged", EventCallback.Factory.Create<IBrowserFile>(this, HandleFileSelected));
        builder.AddComponentParameter(57, "Class", "w-full");
        // CustomContent receives the upload component itself, and its OpenFilePickerAsync is wired
        // to the custom button so that the styled button opens the browser file picker.
        builder.AddComponentParameter(58, "CustomContent", (RenderFragment<MudFileUpload<IBrowserFile>>)(fileUpload => upload =>
        {
            upload.OpenElement(59, "button");
            upload.AddAttribute(60, "type", "button");
            upload.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, fileUpload.OpenFilePickerAsync));
            upload.AddAttribute(62, "class", "w-full inline-flex items-center justify-center gap-2 px-4 py-2.5 rounded-xl border border-primary/20 bg-primary/5 hover:bg-primary/10 text-primary text-xs font-bold transition-all duration-300 hover:scale-[1.02] active:scale-95 shadow-sm");
            upload.AddMarkupContent(63, "<span class=\"material-symbols-outlined text-[16px]\">cloud_upload</span>");
            upload.OpenElement(64, "span");
            upload.AddContent(65, Loc["Btn_UploadPhoto"].Value);
            upload.CloseElement();
            upload.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenElement(67, "button");
        builder.AddAttribute(68, "type", "button");
        // One button starts or stops the camera; its icon and label follow IsCameraActive.
        builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCamera));
        builder.AddAttribute(70, "class", "w-full inline-flex items-center justify-center gap-2 px-4 py-2.5 rounded-xl border border-outline-variant/10 bg-surface-container-low hover:bg-surface-container-high dark:bg-[#1e1e1e] dark:hover:bg-[#2c2c2c] text-on-surface text-xs font-bold transition-all duration-300 hover:scale-[1.02] active:scale-95 shadow-sm");
        builder.OpenElement(71, "span");
        builder.AddAttribute(72, "class", "material-symbols-outlined text-[16px]");
        builder.AddContent(73, IsCameraActive ? "videocam_off" : "videocam");
        builder.CloseElement();
        builder.OpenElement(75, "span");
        builder.AddContent(76, IsCameraActive ? Loc["Btn_CloseCamera"].Value : Loc["Btn_OpenCamera"].Value);
        builder.CloseElement();
        builder.CloseElement();

        // Remove is offered only when a preview exists; ClearPhoto also nulls User.ProfilePicture,
        // so the next save sends no picture.
        if (PreviewImage != null)
        {
            builder.OpenElement(77, "button");
            builder.AddAttribute(78, "type", "button");
            builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearPhoto));
            builder.AddAttribute(80, "class", "w-full inline-flex items-center justify-center gap-2 px-4 py-2 rounded-xl text-error hover:bg-error/5 text-xs font-bold transition-all duration-300 hover:scale-[1.02] active:scale-95");
            builder.AddMarkupContent(81, "<span class=\"material-symbols-outlined text-[16px]\">delete</span>");
            builder.OpenElement(82, "span");
            builder.AddContent(83, Loc["Btn_RemovePhoto"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderDetailsColumn(RenderTreeBuilder builder)
    {
        builder.OpenElement(90, "h3");
        builder.AddAttribute(91, "class", "text-xs font-bold uppercase tracking-wider text-primary mb-3.5 mt-1 flex items-center gap-1.5 border-b border-outline-variant/10 pb-2");
        builder.AddMarkupContent(92, "<span class=\"material-symbols-outlined text-[18px]\">account_circle</span>\r\n                        ");
        builder.AddContent(93, Loc["UserDialog_AccountInfo"].Value);
        builder.CloseElement();

        builder.OpenComponent<MudGrid>(95);
        builder.AddComponentParameter(96, "Spacing", 2);
        builder.AddComponentParameter(97, "Class", "mb-4");
        builder.AddAttribute(98, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(99);
            grid.AddComponentParameter(100, "xs", 12);
            grid.AddComponentParameter(101, "sm", 6);
            grid.AddAttribute(102, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudTextField<string>>(103);
                item.AddComponentParameter(104, "Label", Loc["Common_EmailAddress"].Value);
                item.AddComponentParameter(105, "Variant", Variant.Outlined);
                item.AddComponentParameter(106, "Margin", Margin.Dense);
                item.AddComponentParameter(107, "Required", true);
                item.AddComponentParameter(108, "RequiredError", Loc["Common_EmailRequired"].Value);
                item.AddComponentParameter(109, "InputType", InputType.Email);
                // Email is read-only in edit mode, and the edit payload in Submit leaves Email
                // out.
                item.AddComponentParameter(110, "Disabled", IsEditMode);
                item.AddComponentParameter(111, "Value", User.Email);
                item.AddComponentParameter(112, "ValueChanged", EventCallback.Factory.Create<string>(this, value => User.Email = value));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            // The password field is rendered only when creating; it binds to the local Password
            // field, which only the create payload includes.
            if (!IsEditMode)
            {
                grid.OpenComponent<MudItem>(113);
                grid.AddComponentParameter(114, "xs", 12);
                grid.AddComponentParameter(115, "sm", 6);
                grid.AddAttribute(116, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudTextField<string>>(117);
                    item.AddComponentParameter(118, "Label", Loc["Common_Password"].Value);
                    item.AddComponentParameter(119, "Variant", Variant.Outlined);
                    item.AddComponentParameter(120, "Margin", Margin.Dense);
                    item.AddComponentParameter(121, "Required", true);
                    item.AddComponentParameter(122, "RequiredError", Loc["Common_PasswordRequired"].Value);
                    item.AddComponentParameter(123, "InputType", InputType.Password);
                    item.AddComponentParameter(124, "Value", Password);
                    item.AddComponentParameter(125, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Password = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenElement(127, "h3");
        builder.AddAttribute(128, "class", "text-xs font-bold uppercase tracking-wider text-primary mb-3.5 mt-4 flex items-center gap-1.5 border-b border-outline-variant/10 pb-2");
        builder.AddMarkupContent(129, "<span class=\"material-symbols-outlined text-[18px]\">badge</span>\r\n                        ");
        builder.AddContent(130, Loc["UserDialog_PersonalInfo"].Value);
        builder.CloseElement();

        builder.OpenComponent<MudGrid>(132);
        builder.AddComponentParameter(133, "Spacing", 2);
        builder.AddComponentParameter(134, "Class", "mb-4");
        builder.AddAttribute(135, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(136);
            grid.AddComponentParameter(137, "xs", 12);
            grid.AddComponentParameter(138, "sm", 4);
            grid.AddAttribute(139, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudTextField<string>>(140);
                item.AddComponentParameter(141, "Label", Loc["Common_FirstName"].Value);
                item.AddComponentParameter(142, "Variant", Variant.Outlined);
                item.AddComponentParameter(143, "Margin", Margin.Dense);
                item.AddComponentParameter(144, "Required", true);
                item.AddComponentParameter(145, "RequiredError", Loc["Common_FirstNameRequired"].Value);
                item.AddComponentParameter(146, "Value", User.FirstName);
                item.AddComponentParameter(147, "ValueChanged", EventCallback.Factory.Create<string>(this, value => User.FirstName = value));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(149);
            grid.AddComponentParameter(150, "xs", 12);
            grid.AddComponentParameter(151, "sm", 4);
            grid.AddAttribute(152, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudTextField<string>>(153);
                item.AddComponentParameter(154, "Label", Loc["Common_LastName"].Value);
                item.AddComponentParameter(155, "Variant", Variant.Outlined);
                item.AddComponentParameter(156, "Margin", Margin.Dense);
                item.AddComponentParameter(157, "Required", true);
                item.AddComponentParameter(158, "RequiredError", Loc["Common_LastNameRequired"].Value);
                item.AddComponentParameter(159, "Value", User.LastName);
                item.AddComponentParameter(160, "ValueChanged", EventCallback.Factory.Create<string>(this, value => User.LastName = value));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(162);
            grid.AddComponentParameter(163, "xs", 12);
            grid.AddComponentParameter(164, "sm", 4);
            grid.AddAttribute(165, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudTextField<string>>(166);
                item.AddComponentParameter(167, "Label", Loc["Common_RegistrationNumber"].Value);
                item.AddComponentParameter(168, "Variant", Variant.Outlined);
                item.AddComponentParameter(169, "Margin", Margin.Dense);
                item.AddComponentParameter(170, "Value", User.RegistrationNumber);
                item.AddComponentParameter(171, "ValueChanged", EventCallback.Factory.Create<string>(this, value => User.RegistrationNumber = value));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(173);
            grid.AddComponentParameter(174, "xs", 12);
            grid.AddComponentParameter(175, "sm", 6);
            grid.AddAttribute(176, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudDatePicker>(177);
                item.AddComponentParameter(178, "Label", Loc["Common_BirthDate"].Value);
                // Editable lets the date be typed as well as picked; a cleared date writes null
                // into BirthDate.
                item.AddComponentParameter(179, "Variant", Variant.Outlined);
                item.AddComponentParameter(180, "Margin", Margin.Dense);
                item.AddComponentParameter(181, "Editable", true);
                item.AddComponentParameter(182, "Date", User.BirthDate);
                item.AddComponentParameter(183, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value => User.BirthDate = value));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(185);
            grid.AddComponentParameter(186, "xs", 12);
            grid.AddComponentParameter(187, "sm", 6);
            grid.AddAttribute(188, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudTextField<string>>(189);
                item.AddComponentParameter(190, "Label", Loc["Common_Phone"].Value);
                item.AddComponentParameter(191, "Variant", Variant.Outlined);
                item.AddComponentParameter(192, "Margin", Margin.Dense);
                item.AddComponentParameter(193, "Placeholder", "+90...");
                // Phone edits go to the local PhoneNumber buffer and reach User.PhoneNumber only
                // when Submit runs.
                item.AddComponentParameter(194, "Value", PhoneNumber);
                item.AddComponentParameter(195, "ValueChanged", EventCallback.Factory.Create<string>(this, value => PhoneNumber = value));
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(197, "h3");
        builder.AddAttribute(198, "class", "text-xs font-bold uppercase tracking-wider text-primary mb-3.5 mt-4 flex items-center gap-1.5 border-b border-outline-variant/10 pb-2");
        builder.AddMarkupContent(199, "<span class=\"material-symbols-outlined text-[18px]\">corporate_fare</span>\r\n                        ");
        builder.AddContent(200, Loc["Common_Organization"].Value);
        builder.CloseElement();

        builder.OpenComponent<MudGrid>(202);
        builder.AddComponentParameter(203, "Spacing", 2);
        builder.AddAttribute(204, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(205);
            grid.AddComponentParameter(206, "xs", 12);
            grid.AddComponentParameter(207, "sm", 4);
            grid.AddAttribute(208, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudAutocomplete<string>>(209);
                item.AddComponentParameter(210, "Label", Loc["Common_Department"].Value);
                item.AddComponentParameter(211, "Variant", Variant.Outlined);
                item.AddComponentParameter(212, "Margin", Margin.Dense);
                // Department, title and position all use the same definition search with a fixed
                // type string, and each one writes a free string back into User.
                item.AddComponentParameter(213, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<string>>>(SearchDept));
                item.AddComponentParameter(214, "Clearable", true);
                item.AddComponentParameter(215, "Dense", true);
                // MaxItems 50 matches the Take(50) cap inside the search methods.
                item.AddComponentParameter(216, "MaxItems", 50);
                item.AddComponentParameter(217, "Value", User.Department);
                item.AddComponentParameter(218, "ValueChanged", EventCallback.Factory.Create<string>(this, value => User.Department = value));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(220);
            grid.AddComponentParameter(221, "xs", 12);
            grid.AddComponentParameter(222, "sm", 4);
            grid.AddAttribute(223, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudAutocomplete<string>>(224);
                item.AddComponentParameter(225, "Label", Loc["Common_Title"].Value);
                item.AddComponentParameter(226, "Variant", Variant.Outlined);
                item.AddComponentParameter(227, "Margin", Margin.Dense);
                item.AddComponentParameter(228, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<string>>>(SearchTitle));
                item.AddComponentParameter(229, "Clearable", true);
                item.AddComponentParameter(230, "Dense", true);
                item.AddComponentParameter(231, "MaxItems", 50);
                item.AddComponentParameter(232, "Value", User.Title);
                item.AddComponentParameter(233, "ValueChanged", EventCallback.Factory.Create<string>(this, value => User.Title = value));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(235);
            grid.AddComponentParameter(236, "xs", 12);
            grid.AddComponentParameter(237, "sm", 4);
            grid.AddAttribute(238, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudAutocomplete<string>>(239);
                item.AddComponentParameter(240, "Label", Loc["Common_Position"].Value);
                item.AddComponentParameter(241, "Variant", Variant.Outlined);
                item.AddComponentParameter(242, "Margin", Margin.Dense);
                item.AddComponentParameter(243, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<string>>>(SearchPosition));
                item.AddComponentParameter(244, "Clearable", true);
                item.AddComponentParameter(245, "Dense", true);
                item.AddComponentParameter(246, "MaxItems", 50);
                item.AddComponentParameter(247, "Value", User.Position);
                item.AddComponentParameter(248, "ValueChanged", EventCallback.Factory.Create<string>(this, value => User.Position = value));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(250);
            grid.AddComponentParameter(251, "xs", 12);
            grid.AddComponentParameter(252, "sm", 6);
            grid.AddAttribute(253, "ChildContent", (RenderFragment)RenderManagerPicker);
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderManagerPicker(RenderTreeBuilder builder)
    {
        // The manager picker is typed on UserDto, but only ManagerId is stored; Value is
        // recomputed from AllUsers on every render.
        builder.OpenComponent<MudAutocomplete<UserDto>>(254);
        builder.AddComponentParameter(255, "Label", Loc["UserDialog_Manager"].Value);
        builder.AddComponentParameter(256, "Variant", Variant.Outlined);
        builder.AddComponentParameter(257, "Margin", Margin.Dense);
        builder.AddComponentParameter(258, "Value", SelectedManager);
        builder.AddComponentParameter(259, "ValueChanged", EventCallback.Factory.Create<UserDto>(this, OnManagerChanged));
        builder.AddComponentParameter(260, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<UserDto>>>(SearchUsers));
        // A null selection displays the localized "none" text, otherwise "FirstName LastName";
        // this string is also what the user sees in the input after choosing.
        builder.AddComponentParameter(261, "ToStringFunc", new Func<UserDto, string>(u => u == null ? Loc["Common_None"].ToString() : u.FirstName + " " + u.LastName));
        // When the text is emptied the value is reset to null, which reaches OnManagerChanged and
        // clears ManagerId.
        builder.AddComponentParameter(262, "ResetValueOnEmptyText", true);
        builder.AddComponentParameter(263, "Clearable", true);
        builder.AddAttribute(264, "ItemTemplate", (RenderFragment<UserDto>)(u => option =>
        {
            option.OpenComponent<MudStack>(265);
            option.AddComponentParameter(266, "Row", true);
            option.AddComponentParameter(267, "AlignItems", AlignItems.Center);
            option.AddAttribute(268, "ChildContent", (RenderFragment)(row =>
            {
                // A non-empty ProfilePicture byte array is shown as an image; otherwise the avatar
                // falls back to the first letter of UserName.
                if (u.ProfilePicture != null && u.ProfilePicture.Length > 0)
                {
                    row.OpenComponent<MudAvatar>(269);
                    row.AddComponentParameter(270, "Size", Size.Small);
                    row.AddComponentParameter(271, "Class", "rounded-lg");
                    row.AddAttribute(272, "ChildContent", (RenderFragment)(avatar =>
                    {
                        avatar.OpenComponent<MudImage>(273);
                        // The bytes are labelled as JPEG in the data URI regardless of their
                        // actual format.
                        avatar.AddComponentParameter(274, "Src", "data:image/jpeg;base64," + Convert.ToBase64String(u.ProfilePicture));
                        avatar.CloseComponent();
                    }));
                    row.CloseComponent();
                }
                else
                {
                    row.OpenComponent<MudAvatar>(275);
                    row.AddComponentParameter(276, "Size", Size.Small);
                    row.AddComponentParameter(277, "Color", Color.Secondary);
                    row.AddComponentParameter(278, "Class", "rounded-lg");
                    row.AddAttribute(279, "ChildContent", (RenderFragment)(avatar =>
                    {
                        // The null-conditional means a null UserName renders an empty avatar
                        // instead of throwing.
                        avatar.AddContent(280, u.UserName?.Substring(0, 1).ToUpper());
                    }));
                    row.CloseComponent();
                }

                row.OpenComponent<MudStack>(281);
                row.AddComponentParameter(282, "Spacing", 0);
                row.AddAttribute(283, "ChildContent", (RenderFragment)(texts =>
                {
                    texts.OpenComponent<MudText>(284);
                    texts.AddComponentParameter(285, "Typo", Typo.body2);
                    texts.AddComponentParameter(286, "Class", "font-bold");
                    texts.AddAttribute(287, "ChildContent", (RenderFragment)(name =>
                    {
                        name.AddContent(288, u.FirstName);
                        name.AddContent(289, " ");
                        name.AddContent(290, u.LastName);
                    }));
                    texts.CloseComponent();

                    texts.OpenComponent<MudText>(292);
                    texts.AddComponentParameter(293, "Typo", Typo.button);
                    texts.AddComponentParameter(294, "Class", "mud-text-secondary");
                    texts.AddAttribute(295, "ChildContent", (RenderFragment)(email =>
                    {
                        email.AddContent(296, u.Email);
                    }));
                    texts.CloseComponent();
                }));
                row.CloseComponent();
            }));
            option.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderDialogActions(RenderTreeBuilder builder)
    {
        builder.OpenElement(299, "div");
        builder.AddAttribute(300, "class", "w-full px-6 py-4.5 border-t border-outline-variant/10 bg-surface-container dark:bg-[#1a1a1a] flex justify-end gap-3.5 items-center");

        // serverErrors is filled by Submit from the HTTP response or an exception and is cleared
        // at the start of every submit, so the alert shows only the last attempt's errors.
        if (serverErrors.Any())
        {
            builder.OpenComponent<MudAlert>(301);
            builder.AddComponentParameter(302, "Severity", Severity.Error);
            builder.AddComponentParameter(303, "Dense", true);
            builder.AddComponentParameter(304, "Class", "flex-grow-1 mr-2 rounded-xl");
            builder.AddComponentParameter(305, "Style", "text-align:left");
            builder.AddAttribute(306, "ChildContent", (RenderFragment)(alert =>
            {
                foreach (var error in serverErrors)
                {
                    alert.OpenElement(307, "div");
                    alert.AddAttribute(308, "class", "text-xs font-semibold");
                    alert.AddContent(309, error);
                    alert.CloseElement();
                }
            }));
            builder.CloseComponent();
        }

        builder.OpenElement(310, "button");
        builder.AddAttribute(311, "type", "button");
        builder.AddAttribute(312, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        // Both footer buttons are disabled while isSaving is true, which blocks a second submit or
        // a cancel during the request.
        builder.AddAttribute(313, "disabled", isSaving);
        builder.AddAttribute(314, "class", "px-5 py-2.5 rounded-xl border border-outline-variant/10 text-on-surface-variant hover:text-on-surface hover:bg-surface-container-high dark:hover:bg-[#2c2c2c] text-xs font-bold transition-all duration-300 hover:scale-[1.02] active:scale-95");
        builder.AddContent(315, Loc["Btn_Cancel"].Value);
        builder.CloseElement();

        builder.OpenElement(317, "button");
        builder.AddAttribute(318, "type", "button");
        builder.AddAttribute(319, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
        builder.AddAttribute(320, "disabled", isSaving);
        builder.AddAttribute(321, "class", "px-6 py-2.5 bg-primary text-on-primary hover:brightness-110 active:scale-95 rounded-xl text-xs font-bold shadow-md hover:shadow-lg transition-all duration-300 flex items-center gap-2 hover:scale-[1.02]");
        // While saving, the Save label is replaced by a spinner and the localized "saving" text;
        // Blazor re-renders after the synchronous part of Submit, so this shows during the awaited
        // request.
        if (isSaving)
        {
            builder.AddMarkupContent(322, "<div class=\"w-4 h-4 border-2 border-on-primary border-t-transparent rounded-full animate-spin\"></div>");
            builder.OpenElement(323, "span");
            builder.AddContent(324, Loc["Common_Saving"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(325, "<span class=\"material-symbols-outlined text-[16px]\">save</span>");
            builder.OpenElement(326, "span");
            builder.AddContent(327, Loc["Btn_Save"].Value);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    // Arama metotları (Sınır 50)
    private async Task<IEnumerable<string>> SearchInsideDefinitions(string value, string type, CancellationToken token)
    {
        // Any exception, including the TaskCanceledException raised when the autocomplete cancels
        // the token during the short delay, yields an empty suggestion list.
        try
        {
            // The short delay takes the token, so a search that the autocomplete has already
            // cancelled stops here before filtering.
            await Task.Delay(5, token);
            if (Definitions == null) return Enumerable.Empty<string>();

            // Definitions with a null entry, an empty Type or an empty Name are skipped, and
            // Distinct compares names case-sensitively, so "Sales" and "sales" both survive.
            // Example: Names "Sales", "IT", "Sales" of type "department" with value "s" become
            // {IT, Sales} after sorting, and only "Sales" contains "s".
            var allMatches = Definitions
                .Where(d => d != null && !string.IsNullOrEmpty(d.Type))
                .Where(d => d.Type.Equals(type, StringComparison.OrdinalIgnoreCase))
                .Where(d => !string.IsNullOrEmpty(d.Name))
                .Select(d => d.Name)
                .Distinct()
                .OrderBy(x => x);

            // With an empty search text the first 50 names in sorted order are offered.
            if (string.IsNullOrEmpty(value)) return allMatches.Take(50).ToList();
            return allMatches.Where(x => x.Contains(value, StringComparison.OrdinalIgnoreCase)).Take(50).ToList();
        }
        catch { return Enumerable.Empty<string>(); }
    }
    /// <summary>
    /// These three wrappers bind the fixed Type strings used by the Department, Title and Position
    /// pickers.
    /// </summary>
    private Task<IEnumerable<string>> SearchDept(string value, CancellationToken token) => SearchInsideDefinitions(value, "Department", token);
    private Task<IEnumerable<string>> SearchTitle(string value, CancellationToken token) => SearchInsideDefinitions(value, "Title", token);
    private Task<IEnumerable<string>> SearchPosition(string value, CancellationToken token) => SearchInsideDefinitions(value, "Position", token);

    /// <summary>
    /// Works like the definition search but over users: it has the same cancellable delay, returns
    /// an empty list on any exception and caps results at 50.
    /// </summary>
    private async Task<IEnumerable<UserDto>> SearchUsers(string value, CancellationToken token)
    {
        try
        {
            await Task.Delay(5, token);
            if (AllUsers == null) return Enumerable.Empty<UserDto>();
            // The user being edited is excluded by Id, so they are never offered as their own
            // manager.
            var filteredUsers = AllUsers.Where(x => x != null && x.Id != User.Id).ToList();
            if (string.IsNullOrEmpty(value)) return filteredUsers.Take(50).ToList();
            // Users with an empty FirstName never match a non-empty search. The match runs on
            // "First Last Email" joined by spaces, so a value "a b" matches FirstName "A" with
            // LastName "B".
            return filteredUsers.Where(u => u != null && !string.IsNullOrEmpty(u.FirstName) &&
                                          ($"{u.FirstName} {u.LastName} {u.Email}".Contains(value, StringComparison.OrdinalIgnoreCase))).Take(50).ToList();
        }
        catch { return Enumerable.Empty<UserDto>(); }
    }

    /// <summary>
    /// Sent only in the create payload; it is never copied into User.
    /// </summary>
    private string Password = string.Empty;
    private string PhoneNumber = string.Empty;
    /// <summary>
    /// Receives the form's validation messages through the ErrorsChanged binding.
    /// </summary>
    private string[] errors = new string[0];
    private MudForm form = null!;
    /// <summary>
    /// Mirrors the form's validity through the IsValidChanged binding.
    /// </summary>
    private bool success;
    /// <summary>
    /// Set for the duration of the HTTP call in Submit and reset in its finally block.
    /// </summary>
    private bool isSaving;
    /// <summary>
    /// Either a data URI built from bytes or the string returned by the camera module's
    /// takeSnapshot.
    /// </summary>
    private string? PreviewImage = null;
    /// <summary>
    /// Holds a photo taken or uploaded in this dialog; Submit copies it into User.ProfilePicture
    /// only when it is non-null, so an untouched dialog keeps the existing picture.
    /// </summary>
    private byte[]? NewProfilePictureBytes;

    /// <summary>
    /// Null when ManagerId is null or when no user in AllUsers has that Id.
    /// </summary>
    private UserDto? SelectedManager => AllUsers.FirstOrDefault(x => x.Id == User.ManagerId);

    private void OnManagerChanged(UserDto user)
    {
        // A cleared picker passes null, which leaves ManagerId null.
        User.ManagerId = user?.Id;
    }

    /// <summary>
    /// Runs once, so the phone buffer and preview are seeded from the User supplied when the dialog
    /// opens; a later change to the User parameter does not reseed them.
    /// </summary>
    protected override void OnInitialized()
    {
        PhoneNumber = User.PhoneNumber ?? string.Empty;
        if (User.ProfilePicture != null && User.ProfilePicture.Length > 0)
            PreviewImage = "data:image/jpeg;base64," + Convert.ToBase64String(User.ProfilePicture);
    }

    private List<string> serverErrors = new();

    /// <summary>
    /// Order matters: errors are cleared, the form is validated, local phone and photo values are
    /// copied into User, then the request is sent. An invalid form returns without a request and
    /// without touching isSaving.
    /// </summary>
    private async Task Submit()
    {
        serverErrors.Clear();
        // Validate must complete before IsValid is read, otherwise untouched required fields would
        // not yet count as invalid.
        await form.Validate();

        if (form.IsValid)
        {
            isSaving = true;
            try
            {
                User.PhoneNumber = PhoneNumber;
                // After ClearPhoto, User.ProfilePicture is already null, so the payload carries a
                // null picture unless a new one was taken after clearing.
                if (NewProfilePictureBytes != null) User.ProfilePicture = NewProfilePictureBytes;

                var httpClient = ClientFactory.CreateClient("identity");
                HttpResponseMessage response;

                if (IsEditMode)
                {
                    // The anonymous type's property names become the JSON field names; the Json
                    // extension methods serialize with web defaults, so they are sent in
                    // camelCase. The user's Id travels in the route, and Email is not part of the
                    // edit body.
                    var editDto = new { User.Title, User.Department, User.Position, User.ManagerId, User.RegistrationNumber, User.FirstName, User.LastName, User.BirthDate, User.PhoneNumber, User.ProfilePicture };
                    response = await httpClient.PutAsJsonAsync($"/api/users/{User.Id}", editDto);
                }
                else
                {
                    // The create body adds Email and the local Password to the same fields the
                    // edit body carries.
                    var createDto = new { User.Email, Password, User.Title, User.Department, User.Position, User.ManagerId, User.RegistrationNumber, User.FirstName, User.LastName, User.BirthDate, User.PhoneNumber, User.ProfilePicture };
                    response = await httpClient.PostAsJsonAsync("/api/users", createDto);
                }

                if (response.IsSuccessStatusCode)
                {
                    Snackbar.Add(IsEditMode ? Loc["UserDialog_UpdateSuccess"].ToString() : Loc["UserDialog_CreateSuccess"].ToString(), Severity.Success);
                    // The parent callback is awaited before Close, so the caller's work finishes
                    // before the dialog result is delivered.
                    await OnSaved.InvokeAsync();
                    MudDialog.Close(DialogResult.Ok(true));
                }
                else
                {
                    // Sunucudan gelen ham hatayı parse etmeye çalış
                    string rawError = await response.Content.ReadAsStringAsync();
                    try
                    {
                        // .NET Identity'nin standart IdentityResult formatını yakala
                        var identityErrors = System.Text.Json.JsonSerializer.Deserialize<List<IdentityErrorDto>>(rawError, new System.Text.Json.JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });

                        // A JSON array "[]" deserializes to an empty list and falls to the else
                        // branch, so the raw "[]" text is shown.
                        if (identityErrors != null && identityErrors.Any())
                        {
                            // Each entry shows its Description, else its Code, else the localized
                            // unknown-error text.
                            serverErrors = identityErrors.Select(e => e.Description ?? e.Code ?? Loc["Common_UnknownError"].ToString()).ToList();
                        }
                        else
                        {
                            serverErrors = new List<string> { rawError };
                        }
                    }
                    catch
                    {
                        // An empty or whitespace body shows the localized generic failure; any
                        // other unparsable body is shown verbatim.
                        serverErrors = new List<string> { string.IsNullOrWhiteSpace(rawError) ? Loc["Common_OperationFailed"].ToString() : rawError };
                    }
                }
            }
            catch (Exception ex) { serverErrors = new() { string.Format(Loc["Common_ConnectionError"].ToString(), ex.Message) }; }
            finally { isSaving = false; }
        }
    }

    /// <summary>
    /// Ends the dialog with a cancelled result; edits already written into User's properties are
    /// not rolled back here.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();

    private async Task HandleFileSelected(IBrowserFile file)
    {
        if (file != null)
        {
            // The browser converts the file to JPEG and scales it to fit within 300×300 while
            // keeping the aspect ratio, so the later byte limit applies to the resized image.
            var resizedFile = await file.RequestImageFileAsync("image/jpeg", 300, 300);
            var buffer = new byte[resizedFile.Size];
            // The buffer is sized to the resized file's reported Size, and ReadExactlyAsync fills
            // all of it; the stream rejects content beyond 512000 bytes.
            await resizedFile.OpenReadStream(512000).ReadExactlyAsync(buffer);
            NewProfilePictureBytes = buffer;
            PreviewImage = "data:image/jpeg;base64," + Convert.ToBase64String(buffer);
        }
    }

    /// <summary>
    /// Drives whether the video element and shutter button are rendered, and what the toggle button
    /// shows.
    /// </summary>
    private bool IsCameraActive = false;
    /// <summary>
    /// Imported once, then reused for every start, stop and snapshot; DisposeAsync releases it.
    /// </summary>
    private IJSObjectReference? _cameraModule = null;

    private async Task ToggleCamera()
    {
        if (IsCameraActive)
        {
            await StopCamera();
        }
        else
        {
            await StartCamera();
        }
    }

    /// <summary>
    /// Any failure here, whether the module import or startCamera throwing on the JavaScript side,
    /// is reported in a snackbar and resets the flag, so the video element is removed on the
    /// re-render after the handler.
    /// </summary>
    private async Task StartCamera()
    {
        try
        {
            if (_cameraModule == null)
            {
                // The path points at a static asset served from the FendaVio.UI library's _content
                // folder and is loaded as an ES module through the browser's dynamic import.
                _cameraModule = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/FendaVio.UI/camera.js");
            }
            IsCameraActive = true;
            StateHasChanged(); // element'i DOM'a basmasını sağla
            await Task.Delay(100); // kameranın port açmasını bekle
            // This call runs only after the forced render and the delay, so the element with id
            // "cameraFeed" can be found.
            await _cameraModule.InvokeVoidAsync("startCamera", "cameraFeed");
        }
        catch (Exception ex)
        {
            Snackbar.Add(string.Format(Loc["UserDialog_CameraError"].ToString(), ex.Message), Severity.Error);
            IsCameraActive = false;
        }
    }

    /// <summary>
    /// If the module was never loaded there is nothing to stop, and only the flag is reset.
    /// </summary>
    private async Task StopCamera()
    {
        if (_cameraModule != null)
        {
            await _cameraModule.InvokeVoidAsync("stopCamera", "cameraFeed");
        }
        IsCameraActive = false;
    }

    private async Task CapturePhoto()
    {
        // A snapshot is attempted only while the module is loaded and the feed is showing.
        if (_cameraModule != null && IsCameraActive)
        {
            var base64Image = await _cameraModule.InvokeAsync<string>("takeSnapshot", "cameraFeed");
            
            // A null or empty result changes nothing and leaves the camera running.
            if (!string.IsNullOrEmpty(base64Image))
            {
                // The returned string is a data URI and is used as the preview unchanged.
                PreviewImage = base64Image;
                
                // Convert base64 back to byte array
                var base64Data = base64Image.Split(',')[1];
                // The payload after the comma is decoded: for "data:<type>;base64,<payload>",
                // Split(',')[1] is "<payload>".
                NewProfilePictureBytes = Convert.FromBase64String(base64Data);
                
                // The camera is stopped after a successful capture, which hides the video and
                // shutter.
                await StopCamera();
            }
        }
    }

    /// <summary>
    /// All three values are cleared, so the preview disappears, no pending bytes remain, and the
    /// next Submit sends a null ProfilePicture.
    /// </summary>
    private void ClearPhoto()
    {
        PreviewImage = null;
        NewProfilePictureBytes = null;
        User.ProfilePicture = null;
    }

    /// <summary>
    /// Stops an active stream before disposing the module, because StopCamera needs the module to
    /// still be usable.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (IsCameraActive)
        {
            await StopCamera();
        }
        if (_cameraModule != null)
        {
            await _cameraModule.DisposeAsync();
        }
    }

    /// <summary>
    /// Shape used to read the server's error list; Submit falls back to Code when Description is
    /// null.
    /// </summary>
    private record IdentityErrorDto(string Code, string Description);
}
