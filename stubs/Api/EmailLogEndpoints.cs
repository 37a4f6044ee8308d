// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// api/email-logs: the messages the stand-in "sent" (e-mail is never delivered, only logged), for admins.
using System.Security.Claims;
using FendaVio.Shared.Dtos;

namespace FendaVio.Api;

public static class EmailLogEndpoints
{
    public static void MapEmailLogEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("api/email-logs", (ClaimsPrincipal user, Store store) =>
        {
            var tenantId = user.TenantId();
            lock (store.Sync)
                return store.EmailLogs
                    .Where(e => e.TenantId == tenantId)
                    .OrderByDescending(e => e.SentAt)
                    .Select(e => new EmailLogDto { SentAt = e.SentAt, To = e.To, Subject = e.Subject, Body = e.Body, Success = e.Success, ErrorMessage = e.ErrorMessage })
                    .ToList();
        }).RequireAuthorization(Policies.Admin);
    }
}
