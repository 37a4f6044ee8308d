/*
 * Describes a user as exchanged with the API: identity and contact fields, organization placement,
 * birth date, picture bytes, role names and an active flag. Id, Email, FirstName and LastName
 * default to empty strings; the other reference members may be null.
 */
using System;

namespace FendaVio.Shared.Dtos;

public class UserDto
{
    public string Id { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? UserName { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string? PhoneNumber { get; set; }
    public string? Title { get; set; }
    public string? Department { get; set; }
    public string? Position { get; set; }
    public string? ManagerId { get; set; }
    public string? RegistrationNumber { get; set; }
    public DateTime? BirthDate { get; set; }
    public byte[]? ProfilePicture { get; set; }
    public List<string>? Roles { get; set; }
    public bool IsActive { get; set; }
}
