/*
 * Shows and edits the signed-in user's profile: it loads the user record from the "identity" HTTP
 * client, lets the user edit fields and replace the picture, and writes changes back with a PUT.
 * Nothing typed or captured is stored until the save button sends the whole record. The form
 * fields, file upload and camera capture all change the shared User object in memory. Camera
 * capture runs through a JavaScript module that is imported on first use, attached to a video
 * element rendered only while IsCameraActive is true, and released in DisposeAsync. Password
 * changes take a separate POST that sends the email read from the authentication state.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Resources;
using Microsoft.Extensions.Localization;
using System.Net.Http.Json;

namespace FendaVio.UI.Pages;

[Authorize]
[Route("/profile")]
public class Profile : ComponentBase, IAsyncDisposable
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IHttpClientFactory ClientFactory { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;

    /// <summary>
    /// Stays null until LoadProfile succeeds. The render code treats null as still loading and
    /// shows a spinner in place of the edit form.
    /// </summary>
    private UserDto? User;
    /// <summary>
    /// These three fields are bound two-way to the password inputs. ChangePassword reads them, and
    /// clears them only after the server accepts the change.
    /// </summary>
    private string CurrentPassword = "";
    private string NewPassword = "";
    private string ConfirmPassword = "";
    /// <summary>
    /// Set for the duration of SaveProfile so the save button renders disabled with the busy label.
    /// The finally block resets it on every path.
    /// </summary>
    private bool IsSaving = false;
    private bool IsChangingPassword = false;
    /// <summary>
    /// Filled from the authentication state's identity name before LoadProfile runs. It is the
    /// lookup key for the profile request and the Email sent with password changes.
    /// </summary>
    private string CurrentUserEmail = "";
    /// <summary>
    /// Cached reference to the imported camera script module. It is created once in StartCamera,
    /// reused by later start, stop and capture calls, and disposed in DisposeAsync.
    /// </summary>
    private IJSObjectReference? _cameraModule;
    /// <summary>
    /// Drives both the camera button's look and whether the video element exists in the DOM.
    /// StartCamera sets it before asking the script to attach to that element.
    /// </summary>
    private bool IsCameraActive = false;

    /// <summary>
    /// These class strings are shared by the edit-information and change-password cards so the two
    /// cards look the same.
    /// </summary>
    private const string CardClass = "bg-surface-container-low rounded-xl border border-outline-variant/10 shadow-[0_8px_30px_rgb(0,0,0,0.04)] dark:shadow-[0_8px_30px_rgb(0,0,0,0.2)] overflow-hidden";
    private const string CardHeaderClass = "px-6 py-4 border-b border-outline-variant/10 bg-slate-50/50 dark:bg-slate-900/50 flex items-center gap-2";
    private const string CardTitleClass = "font-headline text-base font-bold text-on-surface";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The render tree is built by hand, so every sequence number must stay a fixed literal for
        // its source position. The diffing step matches frames by these numbers, and numbers
        // computed at run time would break incremental updates.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, Loc["Page_Profile_Title"].Value)));
        builder.CloseComponent();

        builder.OpenComponent<PageTitle>(4);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(title => title.AddContent(6, Loc["Page_Profile_Title"].Value)));
        builder.CloseComponent();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "space-y-8 pb-20");

        // Page header
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "flex flex-col md:flex-row md:items-end justify-between gap-4");
        builder.OpenElement(12, "div");
        builder.OpenElement(13, "h1");
        builder.AddAttribute(14, "class", "font-headline text-3xl font-bold text-on-surface tracking-tight");
        builder.AddContent(15, Loc["Profile_Header"].Value);
        builder.CloseElement();
        builder.OpenElement(17, "p");
        builder.AddAttribute(18, "class", "text-sm text-on-surface-variant mt-1 font-medium");
        builder.AddContent(19, Loc["Profile_Desc"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "flex items-center gap-3");
        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "class", "px-4 py-2 bg-surface-container-lowest text-on-surface rounded-lg text-sm font-semibold flex items-center border border-outline-variant hover:bg-surface-container-low transition-colors shadow-sm");
        // Navigates on the client to the API token page without reloading.
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/api-tokens")));
        builder.AddMarkupContent(26, "<span class=\"material-symbols-outlined mr-2 text-[18px]\">key</span>");
        builder.AddContent(27, Loc["Profile_ApiTokens"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "grid grid-cols-1 lg:grid-cols-3 gap-6 items-start");

        // Profile card
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "bg-surface-container-low p-8 rounded-xl border border-outline-variant/10 shadow-[0_8px_30px_rgb(0,0,0,0.04)] dark:shadow-[0_8px_30px_rgb(0,0,0,0.2)] flex flex-col items-center text-center");
        // A null or zero-length byte array both count as "no picture". In that case the else
        // branch shows initials from GetInitials.
        if (User?.ProfilePicture != null && User.ProfilePicture.Length != 0)
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "w-32 h-32 rounded-full overflow-hidden border-4 border-primary/20 shadow-md mb-4 flex items-center justify-center");
            builder.OpenElement(35, "img");
            // The stored bytes are embedded inline as a base64 data URL, so showing the picture
            // needs no separate request.
            builder.AddAttribute(36, "src", "data:image/jpeg;base64," + Convert.ToBase64String(User.ProfilePicture));
            builder.AddAttribute(37, "alt", Loc["Profile_ImageAlt"].Value);
            builder.AddAttribute(38, "class", "w-full h-full object-cover");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "w-32 h-32 rounded-full bg-gradient-to-br from-primary to-primary-container text-on-primary flex items-center justify-center text-4xl font-extrabold shadow-md mb-4 border border-outline-variant/10");
            builder.AddContent(41, GetInitials());
            builder.CloseElement();
        }
        builder.OpenElement(42, "h2");
        builder.AddAttribute(43, "class", "text-xl font-bold text-on-surface mb-1");
        builder.AddContent(44, User?.FirstName);
        builder.AddContent(45, " ");
        builder.AddContent(46, User?.LastName);
        builder.CloseElement();
        builder.OpenElement(48, "p");
        builder.AddAttribute(49, "class", "text-sm text-primary font-semibold mb-1");
        builder.AddContent(50, User?.Title);
        builder.CloseElement();
        builder.OpenElement(52, "p");
        builder.AddAttribute(53, "class", "text-xs text-on-surface-variant mb-4 font-medium");
        builder.AddContent(54, User?.Department);
        builder.CloseElement();

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "flex items-center gap-2 mb-6");
        builder.OpenComponent<MudFileUpload<IBrowserFile>>(58);
        // FilesChanged hands the single chosen file to UploadImage. Because MaximumFileCount is 1,
        // the component is typed for one IBrowserFile, not a list.
        builder.AddComponentParameter(59, "FilesChanged", EventCallback.Factory.Create<IBrowserFile>(this, UploadImage));
        builder.AddComponentParameter(60, "Accept", ".jpg, .jpeg, .png");
        builder.AddComponentParameter(61, "MaximumFileCount", 1);
        // CustomContent receives the upload component itself, so the custom icon button can call
        // that component's OpenFilePickerAsync in place of the default upload control.
        builder.AddComponentParameter(62, "CustomContent", (RenderFragment<MudFileUpload<IBrowserFile>>)(fileUpload => upload =>
        {
            upload.OpenElement(63, "button");
            upload.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, fileUpload.OpenFilePickerAsync));
            upload.AddAttribute(65, "class", "inline-flex items-center justify-center w-8 h-8 rounded-lg bg-surface-container-lowest text-primary hover:bg-primary/10 transition-all border border-outline-variant/10 shadow-sm");
            upload.AddAttribute(66, "title", Loc["Profile_UploadPhoto"].Value);
            upload.AddMarkupContent(67, "<span class=\"material-symbols-outlined text-[18px]\">upload</span>");
            upload.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenElement(69, "button");
        // The button's colour classes depend on IsCameraActive, so the same button shows whether a
        // click will open or close the camera.
        builder.AddAttribute(70, "class", "inline-flex items-center justify-center w-8 h-8 rounded-lg bg-surface-container-lowest " + (IsCameraActive ? "text-warning bg-warning/10" : "text-info hover:bg-info/10") + " transition-all border border-outline-variant/10 shadow-sm");
        // A single toggle handler opens or closes the camera based on the current state. See
        // ToggleCamera.
        builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCamera));
        builder.AddAttribute(72, "title", IsCameraActive ? Loc["Profile_CameraClose"].Value : Loc["Profile_CameraOpen"].Value);
        builder.OpenElement(73, "span");
        builder.AddAttribute(74, "class", "material-symbols-outlined text-[18px]");
        builder.AddContent(75, IsCameraActive ? "videocam_off" : "photo_camera");
        builder.CloseElement();
        builder.CloseElement();
        // The remove button is offered only when there is a non-empty picture, using the same test
        // as the avatar above.
        if (User?.ProfilePicture != null && User.ProfilePicture.Length != 0)
        {
            builder.OpenElement(76, "button");
            builder.AddAttribute(77, "class", "inline-flex items-center justify-center w-8 h-8 rounded-lg bg-surface-container-lowest text-error hover:bg-error/10 transition-all border border-outline-variant/10 shadow-sm");
            builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteImage));
            builder.AddAttribute(79, "title", Loc["Profile_RemovePhoto"].Value);
            builder.AddMarkupContent(80, "<span class=\"material-symbols-outlined text-[18px]\">delete</span>");
            builder.CloseElement();
        }
        builder.CloseElement();

        // The video element with id cameraFeed exists only while this flag is true. StartCamera
        // therefore re-renders and waits before passing that id to the script, or the script would
        // find no element.
        if (IsCameraActive)
        {
            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "w-full bg-surface-container-lowest p-3 rounded-xl border border-outline-variant/10 mb-6 flex flex-col items-center gap-3");
            builder.AddMarkupContent(83, "<video id=\"cameraFeed\" class=\"w-full rounded-lg max-h-[180px] object-cover shadow-sm bg-black\" autoplay muted playsinline></video>");
            builder.OpenElement(84, "button");
            builder.AddAttribute(85, "class", "px-4 py-2 bg-primary text-on-primary rounded-lg text-xs font-bold flex items-center gap-2 shadow-md hover:bg-primary/95 transition-all w-full justify-center");
            builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CapturePhoto));
            builder.AddMarkupContent(87, "<span class=\"material-symbols-outlined text-[16px]\">camera</span>");
            builder.AddContent(88, Loc["Profile_TakePhoto"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.AddMarkupContent(89, "<hr class=\"w-full border-outline-variant/10 mb-4\">");
        builder.OpenElement(90, "p");
        builder.AddAttribute(91, "class", "text-xs text-on-surface-variant font-semibold select-all");
        builder.AddContent(92, User?.Email);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(94, "div");
        builder.AddAttribute(95, "class", "lg:col-span-2 space-y-6");

        // Edit information card
        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", CardClass);
        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", CardHeaderClass);
        builder.AddMarkupContent(100, "<span class=\"material-symbols-outlined text-primary\">edit</span>");
        builder.OpenElement(101, "h3");
        builder.AddAttribute(102, "class", CardTitleClass);
        builder.AddContent(103, Loc["Profile_EditInfo"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "p-6");
        // The form renders only once User is loaded. Each ValueChanged lambda writes straight into
        // User, so edits stay in memory until SaveProfile sends them.
        if (User != null)
        {
            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "grid grid-cols-1 md:grid-cols-2 gap-4");

            builder.OpenComponent<MudTextField<string>>(109);
            builder.AddComponentParameter(110, "Label", Loc["Profile_FirstName"].Value);
            builder.AddComponentParameter(111, "Variant", Variant.Outlined);
            builder.AddComponentParameter(112, "Margin", Margin.Dense);
            builder.AddComponentParameter(113, "Value", User.FirstName);
            builder.AddComponentParameter(114, "ValueChanged", EventCallback.Factory.Create<string>(this, value => User.FirstName = value));
            builder.CloseComponent();

            builder.OpenComponent<MudTextField<string>>(116);
            builder.AddComponentParameter(117, "Label", Loc["Profile_LastName"].Value);
            builder.AddComponentParameter(118, "Variant", Variant.Outlined);
            builder.AddComponentParameter(119, "Margin", Margin.Dense);
            builder.AddComponentParameter(120, "Value", User.LastName);
            builder.AddComponentParameter(121, "ValueChanged", EventCallback.Factory.Create<string>(this, value => User.LastName = value));
            builder.CloseComponent();

            builder.OpenComponent<MudTextField<string>>(123);
            builder.AddComponentParameter(124, "Label", Loc["Profile_Phone"].Value);
            builder.AddComponentParameter(125, "Variant", Variant.Outlined);
            builder.AddComponentParameter(126, "Margin", Margin.Dense);
            builder.AddComponentParameter(127, "Value", User.PhoneNumber);
            builder.AddComponentParameter(128, "ValueChanged", EventCallback.Factory.Create<string>(this, value => User.PhoneNumber = value));
            builder.CloseComponent();

            // The date picker is editable, so a date can be typed as well as picked. The nullable
            // DateTime lets the birth date stay empty.
            builder.OpenComponent<MudDatePicker>(130);
            builder.AddComponentParameter(131, "Label", Loc["Profile_BirthDate"].Value);
            builder.AddComponentParameter(132, "Variant", Variant.Outlined);
            builder.AddComponentParameter(133, "Margin", Margin.Dense);
            builder.AddComponentParameter(134, "Editable", true);
            builder.AddComponentParameter(135, "Date", User.BirthDate);
            builder.AddComponentParameter(136, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value => User.BirthDate = value));
            builder.CloseComponent();

            builder.CloseElement();

            builder.OpenElement(138, "div");
            builder.AddAttribute(139, "class", "flex justify-end mt-6");
            builder.OpenElement(140, "button");
            builder.AddAttribute(141, "class", "px-5 py-2 bg-gradient-to-br from-primary to-primary-container text-on-primary rounded-lg text-sm font-semibold flex items-center shadow-lg transition-all active:scale-95 disabled:opacity-50");
            builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveProfile));
            // Bound to IsSaving so a second click cannot start another PUT while one is running.
            builder.AddAttribute(143, "disabled", IsSaving);
            builder.AddMarkupContent(144, "<span class=\"material-symbols-outlined mr-2 text-[18px]\">save</span>");
            // The label swaps while saving. The first await in SaveProfile lets the framework
            // render the busy label before the request finishes.
            builder.AddContent(145, IsSaving ? Loc["Btn_Saving"].ToString() : Loc["Btn_Save"].ToString());
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(146, "<div class=\"flex justify-center py-10\"><div class=\"w-8 h-8 border-3 border-primary border-t-transparent rounded-full animate-spin\"></div></div>");
        }
        builder.CloseElement();
        builder.CloseElement();

        // Change password card
        builder.OpenElement(148, "div");
        builder.AddAttribute(149, "class", CardClass);
        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", CardHeaderClass);
        builder.AddMarkupContent(152, "<span class=\"material-symbols-outlined text-warning\">lock</span>");
        builder.OpenElement(153, "h3");
        builder.AddAttribute(154, "class", CardTitleClass);
        builder.AddContent(155, Loc["Profile_ChangePassword"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(157, "div");
        builder.AddAttribute(158, "class", "p-6");
        builder.OpenElement(159, "div");
        builder.AddAttribute(160, "class", "grid grid-cols-1 md:grid-cols-2 gap-4");

        // The current-password field spans both grid columns. The new and confirm fields share the
        // next row.
        builder.OpenElement(161, "div");
        builder.AddAttribute(162, "class", "md:col-span-2");
        builder.OpenComponent<MudTextField<string>>(163);
        builder.AddComponentParameter(164, "Label", Loc["Profile_CurrentPassword"].Value);
        builder.AddComponentParameter(165, "Variant", Variant.Outlined);
        builder.AddComponentParameter(166, "InputType", InputType.Password);
        builder.AddComponentParameter(167, "Margin", Margin.Dense);
        builder.AddComponentParameter(168, "Value", CurrentPassword);
        builder.AddComponentParameter(169, "ValueChanged", EventCallback.Factory.Create<string>(this, value => CurrentPassword = value));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<MudTextField<string>>(171);
        builder.AddComponentParameter(172, "Label", Loc["Profile_NewPassword"].Value);
        builder.AddComponentParameter(173, "Variant", Variant.Outlined);
        builder.AddComponentParameter(174, "InputType", InputType.Password);
        builder.AddComponentParameter(175, "Margin", Margin.Dense);
        builder.AddComponentParameter(176, "Value", NewPassword);
        builder.AddComponentParameter(177, "ValueChanged", EventCallback.Factory.Create<string>(this, value => NewPassword = value));
        builder.CloseComponent();

        builder.OpenComponent<MudTextField<string>>(179);
        builder.AddComponentParameter(180, "Label", Loc["Profile_ConfirmPassword"].Value);
        builder.AddComponentParameter(181, "Variant", Variant.Outlined);
        builder.AddComponentParameter(182, "InputType", InputType.Password);
        builder.AddComponentParameter(183, "Margin", Margin.Dense);
        builder.AddComponentParameter(184, "Value", ConfirmPassword);
        builder.AddComponentParameter(185, "ValueChanged", EventCallback.Factory.Create<string>(this, value => ConfirmPassword = value));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenElement(187, "div");
        builder.AddAttribute(188, "class", "flex justify-end mt-6");
        builder.OpenElement(189, "button");
        builder.AddAttribute(190, "class", "px-5 py-2 bg-gradient-to-br from-warning to-warning-container text-on-warning-container rounded-lg text-sm font-semibold flex items-center shadow-lg transition-all active:scale-95 disabled:opacity-50");
        builder.AddAttribute(191, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ChangePassword));
        // Disabled while ChangePassword is awaiting the server, for the same reason as the save
        // button.
        builder.AddAttribute(192, "disabled", IsChangingPassword);
        builder.AddMarkupContent(193, "<span class=\"material-symbols-outlined mr-2 text-[18px]\">lock_reset</span>");
        builder.AddContent(194, IsChangingPassword ? Loc["Btn_Processing"].ToString() : Loc["Profile_ChangePasswordBtn"].ToString());
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Order matters: GetCurrentUser must fill CurrentUserEmail before LoadProfile puts it into the
    /// query string.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await GetCurrentUser();
        await LoadProfile();
    }

    private async Task GetCurrentUser()
    {
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        // The identity name is used as the email. If the state has no name, an empty string is
        // used and the profile query is sent with an empty email value.
        CurrentUserEmail = authState.User?.Identity?.Name ?? "";
    }

    private async Task LoadProfile()
    {
        try
        {
            var client = ClientFactory.CreateClient("identity");
            User = await client.GetFromJsonAsync<UserDto>($"/api/users/by-email?email={Uri.EscapeDataString(CurrentUserEmail)}");
        }
        catch (Exception ex)
        {
            Snackbar.Add($"{Loc["Profile_LoadError"]}: {ex.Message}", Severity.Error);
        }
    }

    private async Task UploadImage(IBrowserFile? file)
    {
        // Nothing can be attached until the profile is loaded, and the upload callback may pass no
        // file.
        if (User == null || file == null) return;

        try
        {
            // Asks for a copy of the image in the same content type, scaled to fit within 300 by
            // 300 pixels. This keeps the stored and uploaded byte array small.
            var resized = await file.RequestImageFileAsync(file.ContentType, 300, 300);
            using var ms = new MemoryStream();
            // Reading stops at 5 * 1024 * 1024 = 5,242,880 bytes. A larger stream throws, and the
            // catch below reports it. The whole stream is copied into memory before becoming the
            // picture bytes.
            await resized.OpenReadStream(5 * 1024 * 1024).CopyToAsync(ms);
            // Only the in-memory User changes here. The new picture reaches the server when
            // SaveProfile is clicked.
            User.ProfilePicture = ms.ToArray();
            Snackbar.Add(Loc["Profile_ImageSelectedMsg"], Severity.Info);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Resim yükleme hatası: {ex.Message}", Severity.Error);
        }
    }

    private void DeleteImage()
    {
        if (User == null) return;
        // Setting null hides the picture and the remove button right away. A later SaveProfile
        // sends null as ProfilePicture.
        User.ProfilePicture = null;
        Snackbar.Add("Resim kaldırıldı. Kaydetmeyi unutmayın.", Severity.Warning);
    }

    private async Task SaveProfile()
    {
        if (User == null) return;

        IsSaving = true;
        try
        {
            var client = ClientFactory.CreateClient("identity");
            // An anonymous object is sent, so the JSON property names come from these member
            // names. Id and Email are not in the body; the Id goes in the route instead.
            var updateData = new
            {
                User.FirstName,
                User.LastName,
                User.PhoneNumber,
                User.BirthDate,
                User.Title,
                User.Department,
                User.Position,
                User.ProfilePicture
            };

            var response = await client.PutAsJsonAsync($"/api/users/{User.Id}", updateData);

            if (response.IsSuccessStatusCode)
            {
                Snackbar.Add("Profil başarıyla güncellendi!", Severity.Success);
            }
            else
            {
                // On a non-success status, the raw response body is shown to the user as the error
                // text.
                var err = await response.Content.ReadAsStringAsync();
                Snackbar.Add($"Hata: {err}", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Güncelleme hatası: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Runs on success, failure and exception alike, so the save button always becomes
            // usable again.
            IsSaving = false;
        }
    }

    private async Task ChangePassword()
    {
        // Checks run in this order: required fields, then a match, then length. A blank confirm
        // field with a filled new password fails the match check, not the required check.
        if (string.IsNullOrEmpty(CurrentPassword) || string.IsNullOrEmpty(NewPassword))
        {
            Snackbar.Add("Tüm alanları doldurun.", Severity.Warning);
            return;
        }

        if (NewPassword != ConfirmPassword)
        {
            Snackbar.Add("Yeni şifreler eşleşmiyor.", Severity.Warning);
            return;
        }

        // Checked after matching. For example, "abc12" typed in both fields has length 5 and is
        // rejected here without any request.
        if (NewPassword.Length < 6)
        {
            Snackbar.Add("Şifre en az 6 karakter olmalıdır.", Severity.Warning);
            return;
        }

        IsChangingPassword = true;
        try
        {
            var client = ClientFactory.CreateClient("identity");
            var request = new
            {
                Email = CurrentUserEmail,
                CurrentPassword = CurrentPassword,
                NewPassword = NewPassword
            };

            var response = await client.PostAsJsonAsync("/api/users/change-password", request);

            if (response.IsSuccessStatusCode)
            {
                Snackbar.Add("Şifre başarıyla değiştirildi!", Severity.Success);
                // The inputs are cleared only on success. After a failure they keep their values
                // so the user can correct and retry.
                CurrentPassword = "";
                NewPassword = "";
                ConfirmPassword = "";
            }
            else
            {
                var err = await response.Content.ReadAsStringAsync();
                Snackbar.Add($"Şifre değiştirme hatası: {err}", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Hata: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Reset in finally so the button is re-enabled after an exception as well as after a
            // response.
            IsChangingPassword = false;
        }
    }

    /// <summary>
    /// Builds the avatar text from the first character of each name, upper-cased. For example,
    /// "ada" and "lovelace" give "AL". A null name adds nothing, and "?" marks a profile that is
    /// not loaded.
    /// </summary>
    private string GetInitials()
    {
        if (User == null) return "?";
        var f = User.FirstName?.FirstOrDefault().ToString() ?? "";
        var l = User.LastName?.FirstOrDefault().ToString() ?? "";
        return (f + l).ToUpper();
    }

    /// <summary>
    /// The current IsCameraActive value decides the action, so one button both starts and stops the
    /// stream.
    /// </summary>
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

    private async Task StartCamera()
    {
        try
        {
            // ??= imports the script module only on the first start and reuses the cached
            // reference afterwards.
            _cameraModule ??= await JS.InvokeAsync<IJSObjectReference>("import", "./_content/FendaVio.UI/camera.js");
            IsCameraActive = true;
            // Setting the flag and re-rendering makes the page add the cameraFeed video element.
            // The 100 ms delay gives that render time to reach the DOM before startCamera looks up
            // the element by id.
            StateHasChanged();

            await Task.Delay(100);
            await _cameraModule.InvokeVoidAsync("startCamera", "cameraFeed");
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Kameraya erişilemedi: {ex.Message}", Severity.Error);
            // On failure the flag is reset so the video panel disappears. A module that was
            // already imported stays cached for the next try.
            IsCameraActive = false;
        }
    }

    private async Task StopCamera()
    {
        // The script is called only if the module was ever loaded. The flag is cleared either way,
        // which removes the video element on the next render.
        if (_cameraModule != null)
        {
            await _cameraModule.InvokeVoidAsync("stopCamera", "cameraFeed");
        }
        IsCameraActive = false;
    }

    private async Task CapturePhoto()
    {
        // Capture needs both the loaded module and a live video element. Otherwise the click does
        // nothing.
        if (_cameraModule != null && IsCameraActive)
        {
            try
            {
                var dataUrl = await _cameraModule.InvokeAsync<string>("takeSnapshot", "cameraFeed");
                if (!string.IsNullOrEmpty(dataUrl))
                {
                    // The snapshot comes back as a data URL of the form
                    // "data:image/...;base64,XYZ". Taking the part after the comma, "XYZ", leaves
                    // only the base64 payload to decode. A string with no comma throws on the
                    // index, and the catch reports it.
                    var base64 = dataUrl.Split(',')[1];
                    // As with file upload, the captured bytes change only the in-memory User until
                    // SaveProfile sends them.
                    User!.ProfilePicture = Convert.FromBase64String(base64);
                    Snackbar.Add("Fotoğraf çekildi. Kaydetmeyi unutmayın.", Severity.Success);
                    // A successful capture closes the stream, which also removes the video panel.
                    await StopCamera();
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Fotoğraf çekme hatası: {ex.Message}", Severity.Error);
            }
        }
    }

    /// <summary>
    /// The stream is stopped first, while the module reference is still usable. Only then is the
    /// module released, so the camera is not left running after the page goes away.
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
}
