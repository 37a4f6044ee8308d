/*
 * Keeps the app's sign-in state. LoginAsync posts credentials, builds a ClaimsPrincipal from the
 * returned JWT and stores the token. GetAuthenticationStateAsync rebuilds the principal from the
 * stored token on every call, and Logout removes it. Sign-in and sign-out both raise
 * AuthenticationStateChanged with the new state. The payload is only decoded, with short claim
 * names mapped to ClaimTypes; a token that cannot be read or has expired counts as signed out.
 */
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using FendaVio.Shared.Dtos;
using Microsoft.AspNetCore.Components.Authorization;

namespace FendaVio.App.Services;

/// <summary>
/// Signs the user in against the identity API and keeps the JWT in SecureStorage, so it survives restarts and
/// AuthorizationHeaderHandler (built in HttpClientFactory's own scope) reads the same token.
/// </summary>
public class MauiAuthenticationStateProvider : AuthenticationStateProvider
{
    /// <summary>
    /// Changing this value leaves tokens stored under the old key unread, so users who are already
    /// signed in appear signed out.
    /// </summary>
    public const string TokenKey = "auth_token";
    public const string TokenClaimType = "FendaVioToken";
    private const string AuthenticationType = "FendaVioJwt";

    /// <summary>
    /// One shared empty identity; a ClaimsIdentity built without an authentication type reports
    /// IsAuthenticated as false.
    /// </summary>
    private static readonly AuthenticationState Anonymous = new(new ClaimsPrincipal(new ClaimsIdentity()));
    private readonly IHttpClientFactory _httpClientFactory;

    public MauiAuthenticationStateProvider(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public override async Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        var token = await SecureStorage.Default.GetAsync(TokenKey);
        if (string.IsNullOrEmpty(token)) return Anonymous;
        var principal = CreatePrincipal(token);
        // A stored token that is unreadable or expired is removed, so later calls return Anonymous
        // without parsing it again.
        if (principal is null) SecureStorage.Default.Remove(TokenKey);
        return principal is null ? Anonymous : new AuthenticationState(principal);
    }

    /// <summary>Signs in; answers null on success, else the server's reason (empty when it gave none).</summary>
    public async Task<string?> LoginAsync(string email, string password)
    {
        var http = _httpClientFactory.CreateClient("identity");
        using var response = await http.PostAsJsonAsync("api/identity/login", new LoginRequest { Email = email, Password = password });
        // The error body is returned unchanged and may be empty; callers treat only null as
        // success, so an empty string still means failure.
        if (!response.IsSuccessStatusCode) return await response.Content.ReadAsStringAsync();

        LoginResponse? body;
        try { body = await response.Content.ReadFromJsonAsync<LoginResponse>(); }
        catch (JsonException) { return string.Empty; }
        // A success response without a usable token, or with a token that is expired or
        // unreadable, counts as a failure with no reason, and nothing is stored.
        if (body?.Token is not { Length: > 0 } token || CreatePrincipal(token) is not { } principal) return string.Empty;

        await SecureStorage.Default.SetAsync(TokenKey, token);
        NotifyAuthenticationStateChanged(Task.FromResult(new AuthenticationState(principal)));
        return null;
    }

    public void Logout()
    {
        SecureStorage.Default.Remove(TokenKey);
        NotifyAuthenticationStateChanged(Task.FromResult(Anonymous));
    }

    /// <summary>The principal from the token's payload (not validated: the API does that), or null when unreadable or expired.</summary>
    private static ClaimsPrincipal? CreatePrincipal(string token)
    {
        try
        {
            var parts = token.Split('.');
            // A JWT has header, payload and signature parts; any other count is rejected.
            if (parts.Length != 3) return null;
            using var payload = JsonDocument.Parse(Base64UrlDecode(parts[1]));

            var claims = new List<Claim>();
            foreach (var property in payload.RootElement.EnumerateObject())
            {
                var type = MapClaimType(property.Name);
                // An array claim such as roles ["Admin","User"] becomes one Role claim per
                // element.
                if (property.Value.ValueKind == JsonValueKind.Array)
                    claims.AddRange(property.Value.EnumerateArray().Select(v => new Claim(type, ClaimValue(v))));
                else
                    claims.Add(new Claim(type, ClaimValue(property.Value)));
            }

            var exp = claims.FirstOrDefault(c => c.Type == "exp")?.Value;
            // exp is in Unix seconds. An exp of 1000 is long past and returns null, while a
            // missing or non-numeric exp never expires here.
            if (long.TryParse(exp, out var seconds) && DateTimeOffset.FromUnixTimeSeconds(seconds) <= DateTimeOffset.UtcNow) return null;

            // The UI takes Identity.Name for the e-mail address, and reads the user id as NameIdentifier.
            if (claims.Find(c => c.Type == ClaimTypes.Email) is { } email && !claims.Exists(c => c.Type == ClaimTypes.Name))
                claims.Add(new Claim(ClaimTypes.Name, email.Value));
            if (claims.Find(c => c.Type == "sub") is { } sub && !claims.Exists(c => c.Type == ClaimTypes.NameIdentifier))
                claims.Add(new Claim(ClaimTypes.NameIdentifier, sub.Value));
            claims.Add(new Claim(TokenClaimType, token));

            return new ClaimsPrincipal(new ClaimsIdentity(claims, AuthenticationType, ClaimTypes.Name, ClaimTypes.Role));
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            // Bad Base64 or bad JSON makes the token unreadable, and the caller gets null rather
            // than an exception.
            return null;
        }
    }

    /// <summary>JWT handlers shorten the well-known claim types; the UI reads them as ClaimTypes.</summary>
    private static string MapClaimType(string name) => name switch
    {
        "unique_name" or "name" => ClaimTypes.Name,
        "email" => ClaimTypes.Email,
        "role" or "roles" => ClaimTypes.Role,
        "nameid" => ClaimTypes.NameIdentifier,
        "given_name" => ClaimTypes.GivenName,
        "family_name" => ClaimTypes.Surname,
        _ => name,
    };

    /// <summary>
    /// Strings keep their text, and other kinds keep their raw JSON, so a numeric exp of 1700
    /// becomes "1700" for the expiry parse.
    /// </summary>
    private static string ClaimValue(JsonElement value) =>
        value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText();

    private static byte[] Base64UrlDecode(string text)
    {
        var base64 = text.Replace('-', '+').Replace('_', '/');
        // Base64url drops padding. A 6-character segment gets (4 - 6 % 4) % 4 = 2 '=' signs, and
        // an 8-character segment gets none.
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }

    private sealed class LoginResponse
    {
        public string? Token { get; set; }
    }
}
