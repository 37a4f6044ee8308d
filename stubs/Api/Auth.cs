// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// Issues the HMAC-signed JWT that sign-in answers and reads the caller's identity back from a validated token.
using System.Security.Claims;
using System.Text;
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
