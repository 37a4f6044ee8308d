/*
 * Reports the device's idiom, app version, build, platform and name from MAUI, and keeps a
 * per-install token and the chosen culture in Preferences. OpenUrlAsync opens a URL in one of
 * three ways. A data: URL is decoded by SaveDataUrl into a temp file. An absolute URL outside the
 * "identity" client's base address goes straight to the system launcher. Anything else is
 * downloaded through that client and saved. TempFile gives each saved file a new temp
 * subdirectory, with a name from Extension when none is known.
 */
using FendaVio.UI.Services;

namespace FendaVio.App.Services;

/// <summary>The device as MAUI reports it; opens links, API files and data: URLs with the system's launcher.</summary>
public class DeviceService : IDeviceService
{
    private const string DeviceTokenKey = "device_token";
    private readonly IHttpClientFactory _httpClientFactory;

    public DeviceService(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public bool IsPhone => DeviceInfo.Current.Idiom == DeviceIdiom.Phone;

    public string AppVersion => AppInfo.Current.VersionString;

    /// <summary>
    /// A BuildString that is not a whole number, such as "1.2", gives 0.
    /// </summary>
    public int BuildNumber => int.TryParse(AppInfo.Current.BuildString, out var build) ? build : 0;

    public string Platform => DeviceInfo.Current.Platform.ToString().ToLowerInvariant();

    public string DeviceName => DeviceInfo.Current.Name;

    /// <summary>Stands in for the FCM/APNs push token: an id made once per install and kept in Preferences.</summary>
    public Task<string?> GetDeviceTokenAsync()
    {
        // An empty stored value counts as missing. A new 32-hex-digit id (format "N", no hyphens)
        // is then saved and returned on every later call.
        var token = Preferences.Default.Get(DeviceTokenKey, string.Empty);
        if (string.IsNullOrEmpty(token))
        {
            token = Guid.NewGuid().ToString("N");
            Preferences.Default.Set(DeviceTokenKey, token);
        }
        return Task.FromResult<string?>(token);
    }

    /// <summary>MauiProgram applies this culture at start.</summary>
    public void SaveCulture(string culture) => Preferences.Default.Set("App-Culture", culture);

    public async Task OpenUrlAsync(string url)
    {
        // The named client is made before branching because its BaseAddress decides the second
        // branch.
        var http = _httpClientFactory.CreateClient("identity");
        // The '/' test keeps rooted paths on the download path, since on Unix "/x" parses as an
        // absolute file URI. A null BaseAddress makes IsBaseOf null, so every absolute URL is
        // launched.
        if (url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            await Launcher.Default.OpenAsync(new OpenFileRequest(string.Empty, new ReadOnlyFile(SaveDataUrl(url))));
        }
        else if (Uri.TryCreate(url, UriKind.Absolute, out var absolute) && !url.StartsWith('/') && http.BaseAddress?.IsBaseOf(absolute) != true)
        {
            await Launcher.Default.OpenAsync(absolute);
        }
        else
        {
            // API files such as /api/attachments/{id}, relative or on api_base_address: fetched with the bearer token, then opened.
            using var response = await http.GetAsync(url.TrimStart('/'));
            // A failed status throws before any file is written.
            response.EnsureSuccessStatusCode();
            var disposition = response.Content.Headers.ContentDisposition;
            // FileNameStar (filename*) is preferred over FileName, and surrounding quotes are
            // trimmed.
            var path = TempFile((disposition?.FileNameStar ?? disposition?.FileName)?.Trim('"'), response.Content.Headers.ContentType?.MediaType);
            await File.WriteAllBytesAsync(path, await response.Content.ReadAsByteArrayAsync());
            await Launcher.Default.OpenAsync(new OpenFileRequest(Path.GetFileName(path), new ReadOnlyFile(path)));
        }
    }

    private static string SaveDataUrl(string url)
    {
        // For "data:text/plain,a%20b", url[5..comma] gives the header "text/plain" and the data
        // "a%20b". These become the bytes of "a b" in "file.txt".
        var comma = url.IndexOf(',');
        if (comma < 0) throw new FormatException("Malformed data: URL.");
        var header = url[5..comma];
        var data = url[(comma + 1)..];
        var bytes = header.EndsWith(";base64", StringComparison.OrdinalIgnoreCase)
            ? Convert.FromBase64String(data)
            : System.Text.Encoding.UTF8.GetBytes(Uri.UnescapeDataString(data));
        // The media type is the header's first ';' part. "data:,x" gives an empty type, which maps
        // to ".bin".
        var path = TempFile(null, header.Split(';')[0]);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private static string TempFile(string? fileName, string? mediaType)
    {
        // A fresh "fendavio-" subdirectory per file keeps files with equal names apart.
        var folder = Directory.CreateTempSubdirectory("fendavio-").FullName;
        // Path.GetFileName drops any directory part of a server-given name, so the file stays in
        // the new folder.
        return Path.Combine(folder, string.IsNullOrWhiteSpace(fileName) ? "file" + Extension(mediaType) : Path.GetFileName(fileName));
    }

    /// <summary>
    /// Lowercasing makes the match case-insensitive. A null or unlisted type gives ".bin".
    /// </summary>
    private static string Extension(string? mediaType) => mediaType?.ToLowerInvariant() switch
    {
        "application/pdf" => ".pdf",
        "image/png" => ".png",
        "image/jpeg" => ".jpg",
        "image/gif" => ".gif",
        "text/plain" => ".txt",
        "text/csv" => ".csv",
        "text/html" => ".html",
        "application/json" => ".json",
        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" => ".xlsx",
        "application/vnd.openxmlformats-officedocument.wordprocessingml.document" => ".docx",
        _ => ".bin",
    };
}
