/*
 * Browser implementation of the device service. It reports fixed values (not a phone, version
 * 1.0.0, build 1, platform web), has no device token and opens links in a new tab through
 * JavaScript open.
 */
using Microsoft.JSInterop;

namespace FendaVio.UI.Services
{
    public class WebDeviceService : IDeviceService
    {
        private readonly IJSRuntime _jsRuntime;
        public WebDeviceService(IJSRuntime jsRuntime) { _jsRuntime = jsRuntime; }
        public bool IsPhone => false;
        public string AppVersion => "1.0.0";
        public int BuildNumber => 1;
        public string Platform => "web";
        public string DeviceName => "Web Browser";

        public Task<string?> GetDeviceTokenAsync() => Task.FromResult<string?>(null);
        public async Task OpenUrlAsync(string url)
        {
            // A null or empty url is ignored, so no blank tab opens.
            if (string.IsNullOrEmpty(url)) return;
            await _jsRuntime.InvokeVoidAsync("open", url, "_blank");
        }

        // The web reads the culture cookie that CultureSelector sets.
        public void SaveCulture(string culture) { }
    }
}
