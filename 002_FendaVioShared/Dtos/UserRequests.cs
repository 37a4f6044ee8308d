/*
 * Defines the user request bodies: a password change, a registration with e-mail, password and
 * optional profile fields, and a partial profile update. Also declares an organization class that
 * has no members.
 */
namespace FendaVio.Shared.Dtos;

public class ChangePasswordRequest
{
    public string Email { get; set; } = string.Empty;
    public string CurrentPassword { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
}

public class RegisterRequest
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? Title { get; set; }
    public string? Department { get; set; }
    public string? Position { get; set; }
    public string? ManagerId { get; set; }
    public string? RegistrationNumber { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public DateTime? BirthDate { get; set; }
    public string? PhoneNumber { get; set; }
    public byte[]? ProfilePicture { get; set; }
}

/// <summary>A partial update: a member left out of the JSON keeps the stored value.</summary>
public class UpdateUserRequest
{
    public string? Title { get; set; }
    public string? Department { get; set; }
    public string? Position { get; set; }
    public string? ManagerId { get; set; }
    public string? RegistrationNumber { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public DateTime? BirthDate { get; set; }
    public string? PhoneNumber { get; set; }
    /// <summary>
    /// A byte array is written by System.Text.Json as a Base64 string.
    /// </summary>
    public byte[]? ProfilePicture { get; set; }
}

/// <summary>
/// Declares no members, so it serializes as an empty JSON object.
/// </summary>
public class OrganizationDto
{
}
