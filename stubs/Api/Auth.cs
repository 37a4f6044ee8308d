// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// Issues the HMAC-signed JWT that sign-in answers, accepts personal API tokens in its place, and reads the caller's
// identity back from a validated token.
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace FendaVio.Api;

public static class Policies
{
    /// <summary>Admin or SuperAdmin (the admin pages of the UI).</summary>
    public const string Admin = "Admin";
}

public sealed class JwtSettings
{
    // A development default; set Jwt:Key (at least 32 characters) to change it.
    public string Key { get; init; } = "FendaVio-stand-in-development-signing-key-change-me";
    public string Issuer { get; init; } = "FendaVio.Api";
    public string Audience { get; init; } = "FendaVio.App";
    public double LifetimeHours { get; init; } = 8;

    public SymmetricSecurityKey SigningKey => new(Encoding.UTF8.GetBytes(Key));

    public static JwtSettings From(IConfiguration config) => new()
    {
        Key = config["Jwt:Key"] is { Length: >= 32 } key ? key : new JwtSettings().Key,
        Issuer = config["Jwt:Issuer"] ?? "FendaVio.Api",
        Audience = config["Jwt:Audience"] ?? "FendaVio.App",
        LifetimeHours = double.TryParse(config["Jwt:LifetimeHours"], System.Globalization.CultureInfo.InvariantCulture, out var h) && h > 0 ? h : 8,
    };

    public TokenValidationParameters ValidationParameters() => new()
    {
        ValidateIssuer = true, ValidIssuer = Issuer,
        ValidateAudience = true, ValidAudience = Audience,
        ValidateIssuerSigningKey = true, IssuerSigningKey = SigningKey,
        ValidateLifetime = true, ClockSkew = TimeSpan.FromMinutes(1),
        // Claim types travel as the ClaimTypes URIs, unmapped, so Identity.Name is the email and IsInRole works.
        NameClaimType = ClaimTypes.Name,
        RoleClaimType = ClaimTypes.Role,
    };
}

public sealed class TokenService(JwtSettings settings)
{
    public (string Token, DateTime ExpiresAt) Issue(UserRecord user, string tenantName)
    {
        var claims = Claims(user, tenantName);
        var expires = DateTime.UtcNow.AddHours(settings.LifetimeHours);
        var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(claims),
            Issuer = settings.Issuer,
            Audience = settings.Audience,
            Expires = expires,
            SigningCredentials = new SigningCredentials(settings.SigningKey, SecurityAlgorithms.HmacSha256),
        });
        return (token, expires);
    }

    /// <summary>The caller's claims, as a sign-in token carries them (an API token stands for its user with the same).</summary>
    public static List<Claim> Claims(UserRecord user, string tenantName)
    {
        var claims = new List<Claim>
        {
            new(ClaimTypes.Name, user.Email),
            new(ClaimTypes.Email, user.Email),
            new(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new("TenantId", user.TenantId.ToString()),
            new("TenantName", tenantName),
            new("FullName", user.FullName),
        };
        claims.AddRange(user.Roles.Select(r => new Claim(ClaimTypes.Role, r)));
        return claims;
    }
}

/// <summary>
/// A personal API token from /api/apitokens, sent as a bearer token, authenticates as its user and updates its
/// last use; a revoked (deleted), expired or unknown one, or one whose user or tenant is inactive, is refused (401).
/// </summary>
public static class ApiTokenAuthentication
{
    public static Task OnMessageReceived(MessageReceivedContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || !header[7..].Trim().StartsWith(ApiTokenRecord.TokenStart))
            return Task.CompletedTask;

        var store = context.HttpContext.RequestServices.GetRequiredService<Store>();
        lock (store.Sync)
        {
            var token = store.FindApiToken(header[7..].Trim());
            var user = token is null ? null : store.Users.FirstOrDefault(u => u.Id == token.UserId && u.TenantId == token.TenantId);
            var tenant = user is null ? null : store.FindTenant(user.TenantId);
            if (token is null || user is null || !user.IsActive || tenant is null || !tenant.IsActive)
                context.Fail("The API token is not valid.");
            else if (token.ExpiresAt < DateTime.UtcNow)
                context.Fail("The API token has expired.");
            else
            {
                token.LastUsedAt = DateTime.UtcNow;
                context.Principal = new ClaimsPrincipal(new ClaimsIdentity(TokenService.Claims(user, tenant.Name), "ApiToken", ClaimTypes.Name, ClaimTypes.Role));
                context.Success();
            }
        }
        return Task.CompletedTask;
    }
}

public static class CallerExtensions
{
    public static Guid TenantId(this ClaimsPrincipal user) =>
        Guid.TryParse(user.FindFirst("TenantId")?.Value, out var id) ? id : Guid.Empty;

    public static Guid UserId(this ClaimsPrincipal user) =>
        Guid.TryParse(user.FindFirst(ClaimTypes.NameIdentifier)?.Value, out var id) ? id : Guid.Empty;

    public static string Email(this ClaimsPrincipal user) =>
        user.FindFirst(ClaimTypes.Email)?.Value ?? user.Identity?.Name ?? string.Empty;

    public static List<string> RoleNames(this ClaimsPrincipal user) =>
        user.FindAll(ClaimTypes.Role).Select(c => c.Value).ToList();

    /// <summary>
    /// The `userEmail` query value, or the caller's own email when absent. MainLayout sends the address unescaped,
    /// so a '+' arrives as a space; an address holds no spaces, so they are turned back into '+'.
    /// </summary>
    public static string EmailOrCaller(this ClaimsPrincipal user, string? userEmail) =>
        string.IsNullOrWhiteSpace(userEmail) ? user.Email() : userEmail.Trim().Replace(' ', '+');
}
