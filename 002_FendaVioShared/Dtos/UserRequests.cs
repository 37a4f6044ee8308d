namespace FendaVio.Shared.Dtos;

public class ChangePasswordRequest
{
    public string Email { get; set; } = string.Empty;
    public string CurrentPassword { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
}

public class RegisterRequest
{
}

public class UpdateUserRequest
{
}

public class OrganizationDto
{
}
