// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// api/email-logs: the messages the stand-in "sent" (e-mail is never delivered, only logged), for admins.
using System.Security.Claims;

namespace FendaVio.Api;

public static class EmailLogEndpoints
{
    /// <summary>The shape the EmailLogs page reads (FendaVio.Shared has no EmailLogDto).</summary>
    private sealed record EmailLogDto(Guid Id, DateTime SentAt, string To, string Subject, string Body, bool Success, string? ErrorMessage, string Status);

    public static void MapEmailLogEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("api/email-logs", (ClaimsPrincipal user, Store store) =>
        {
            var tenantId = user.TenantId();
            lock (store.Sync)
                return store.EmailLogs
                    .Where(e => e.TenantId == tenantId)
                    .OrderByDescending(e => e.SentAt)
                    .Select(e => new EmailLogDto(e.Id, e.SentAt, e.To, e.Subject, e.Body, e.Success, e.ErrorMessage, e.Status))
                    .ToList();
        }).RequireAuthorization(Policies.Admin);
    }
}
