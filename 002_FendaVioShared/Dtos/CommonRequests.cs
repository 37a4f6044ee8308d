/*
 * Request bodies for signing in and for asking a password reset; only the login fields are checked
 * by data-annotation validation.
 */
using System.ComponentModel.DataAnnotations;
using FendaVio.Shared.Resources;

namespace FendaVio.Shared.Dtos
{
    public class ForgotPasswordRequest
    {
        public string Email { get; set; } = string.Empty;
        public string? BaseUrl { get; set; }
    }

    public class LoginRequest
    {
        /// <summary>
        /// Required rejects null, empty or whitespace-only values, and its message comes from the
        /// shared resource entry rather than fixed text.
        /// </summary>
        [Required(ErrorMessageResourceType = typeof(FendaVio.Shared.Resources.SharedResource), ErrorMessageResourceName = nameof(FendaVio.Shared.Resources.SharedResource.ValidationError_Required))]
        public string Email { get; set; } = string.Empty;

        [Required(ErrorMessageResourceType = typeof(FendaVio.Shared.Resources.SharedResource), ErrorMessageResourceName = nameof(FendaVio.Shared.Resources.SharedResource.ValidationError_Required))]
        public string Password { get; set; } = string.Empty;
    }
}
