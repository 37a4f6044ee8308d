// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// api/identity/*: sign-in, forgot-password, tenant branding, app version check, push device registration.
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;
using Microsoft.AspNetCore.Identity;

namespace FendaVio.Api;

public static class IdentityEndpoints
{
    public static void MapIdentityEndpoints(this IEndpointRouteBuilder app)
    {
        var identity = app.MapGroup("api/identity");

        identity.MapPost("login", Login).AllowAnonymous();
        identity.MapPost("forgot-password", ForgotPassword).AllowAnonymous();
        identity.MapGet("branding", Branding).AllowAnonymous();
        identity.MapPost("version/check", CheckVersion).AllowAnonymous();
        identity.MapPost("devices/register", RegisterDevice);
        identity.MapPost("devices/unregister", UnregisterDevice);
    }

    private static IResult Login(LoginRequest request, Store store, TokenService tokens)
    {
        if (string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrEmpty(request.Password))
            return Results.Text("Email and password are required.", statusCode: 400);

        lock (store.Sync)
        {
            var user = store.FindUserByEmail(request.Email);
            if (user is null || store.Hasher.VerifyHashedPassword(user, user.PasswordHash, request.Password) == PasswordVerificationResult.Failed)
                return Results.Text("Invalid email or password.", statusCode: 401);
            var tenant = store.FindTenant(user.TenantId);
            if (!user.IsActive)
                return Results.Text("This account is inactive.", statusCode: 401);
            if (tenant is null || !tenant.IsActive)
                return Results.Text("This organisation is inactive.", statusCode: 401);

            var (token, expiresAt) = tokens.Issue(user, tenant.Name);
            return Results.Ok(new
            {
                token,
                expiresAt,
                userId = user.Id,
                email = user.Email,
                fullName = user.FullName,
                tenantId = tenant.Id,
                tenantName = tenant.Name,
                roles = user.Roles,
            });
        }
    }

    /// <summary>
    /// Writes a reset link to the email log. Unknown or inactive addresses get the same 200 answer and no log,
    /// so the answer does not tell whether an address is registered.
    /// </summary>
    private static IResult ForgotPassword(ForgotPasswordRequest request, Store store, HttpRequest http)
    {
        if (string.IsNullOrWhiteSpace(request.Email))
            return Results.Text("Email is required.", statusCode: 400);

        const string answer = "If the address is registered, a password reset link has been sent to it.";
        lock (store.Sync)
        {
            var user = store.FindUserByEmail(request.Email);
            if (user is null || !user.IsActive)
                return Results.Text(answer);

            var token = Base64UrlToken();
            store.PasswordResets.Add(new PasswordResetRecord
            {
                TenantId = user.TenantId, UserId = user.Id, Email = user.Email, Token = token, ExpiresAt = DateTime.UtcNow.AddHours(1),
            });

            var baseUrl = string.IsNullOrWhiteSpace(request.BaseUrl) ? $"{http.Scheme}://{http.Host}{http.PathBase}/" : request.BaseUrl.Trim();
            if (!baseUrl.EndsWith('/')) baseUrl += "/";
            var link = $"{baseUrl}reset-password?token={Uri.EscapeDataString(token)}&email={Uri.EscapeDataString(user.Email)}";
            var body =
                $"<p>Hello {WebUtility.HtmlEncode(user.FullName)},</p>" +
                "<p>A password reset was requested for your FendaVio account. Open the link below within one hour to choose a new password:</p>" +
                $"<p><a href=\"{WebUtility.HtmlEncode(link)}\">{WebUtility.HtmlEncode(link)}</a></p>" +
                "<p>If you did not ask for this, ignore this message.</p>";
            store.LogEmail(user.TenantId, user.Email, "FendaVio password reset", body);
            return Results.Text(answer);
        }
    }

    /// <summary>The caller's tenant's branding; without a (valid) token the default tenant's.</summary>
    private static TenantBrandingDto Branding(ClaimsPrincipal user, Store store, HttpRequest http)
    {
        lock (store.Sync)
        {
            var tenantId = user.Identity?.IsAuthenticated == true ? user.TenantId() : store.DefaultTenantId;
            var branding = store.Branding.GetValueOrDefault(tenantId) ?? new TenantBrandingDto { TenantId = tenantId };
            branding.LogoUrl = TenantEndpoints.LogoUrl(store, tenantId, http);
            return branding;
        }
    }

    /// <summary>Config: AppVersion:Minimum (default 1.0.0), AppVersion:Latest (default the minimum), AppVersion:StoreUrl.</summary>
    private static AppVersionCheckResponse CheckVersion(AppVersionCheckRequest request, IConfiguration config)
    {
        var minimum = config["AppVersion:Minimum"] ?? "1.0.0";
        var latest = config["AppVersion:Latest"] ?? minimum;
        var current = ParseVersion(request.Version);
        var required = current is not null && current < ParseVersion(minimum);
        var available = current is not null && current < ParseVersion(latest);
        return new AppVersionCheckResponse
        {
            IsUpdateRequired = required,
            IsUpdateAvailable = available,
            LatestVersion = latest,
            MinimumSupportedVersion = minimum,
            Message = required ? $"This version is no longer supported. Please update to {latest}."
                : available ? $"Version {latest} is available." : "The app is up to date.",
            StoreUrl = config["AppVersion:StoreUrl"] ?? string.Empty,
        };
    }

    private static IResult RegisterDevice(RegisterDeviceTokenRequest request, ClaimsPrincipal user, Store store)
    {
        if (string.IsNullOrWhiteSpace(request.DeviceToken))
            return Results.Text("DeviceToken is required.", statusCode: 400);

        lock (store.Sync)
        {
            var device = store.Devices.FirstOrDefault(d => d.DeviceToken == request.DeviceToken);
            if (device is null)
                store.Devices.Add(device = new UserDevice { DeviceToken = request.DeviceToken });
            device.TenantId = user.TenantId();
            device.UserId = user.UserId().ToString();
            device.Platform = string.IsNullOrWhiteSpace(request.Platform) ? device.Platform : request.Platform;
            device.DeviceName = request.DeviceName;
            device.LastActiveAt = DateTime.UtcNow;
        }
        return Results.Text("Device registered.");
    }

    private static IResult UnregisterDevice(string? deviceToken, ClaimsPrincipal user, Store store)
    {
        if (string.IsNullOrWhiteSpace(deviceToken))
            return Results.Text("deviceToken is required.", statusCode: 400);

        var userId = user.UserId().ToString();
        lock (store.Sync)
            store.Devices.RemoveAll(d => d.DeviceToken == deviceToken && d.UserId == userId && d.TenantId == user.TenantId());
        return Results.Text("Device unregistered.");
    }

    private static string Base64UrlToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>"1.2.3", "1.2", "2" or "1.2.3-beta", missing parts taken as 0; null when it holds no number.</summary>
    private static Version? ParseVersion(string? text)
    {
        var digits = new string((text ?? "").Trim().TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).Trim('.');
        if (digits.Length == 0) return null;
        if (!digits.Contains('.')) digits += ".0";
        return Version.TryParse(digits, out var v) ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0)) : null;
    }
}
