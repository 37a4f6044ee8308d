// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// api/notifications: the in-app notifications of one user in the caller's tenant.
using System.Security.Claims;
using FendaVio.Shared.Dtos;

namespace FendaVio.Api;

public static class NotificationEndpoints
{
    public static void MapNotificationEndpoints(this IEndpointRouteBuilder app)
    {
        var notifications = app.MapGroup("api/notifications");

        notifications.MapGet("", (string? userEmail, ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
                return Mine(store, user, userEmail)
                    .Select(n => n.Notification)
                    .OrderByDescending(n => n.CreatedAt)
                    .ToList();
        });

        notifications.MapPost("{id:guid}/read", (Guid id, ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
            {
                var record = Mine(store, user, null).FirstOrDefault(n => n.Notification.Id == id);
                if (record is null)
                    return Results.Text("Notification not found.", statusCode: 404);
                record.Notification.IsRead = true;
                return Results.Ok(record.Notification);
            }
        });

        notifications.MapPost("read-all", (string? userEmail, ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
            {
                var unread = Mine(store, user, userEmail).Where(n => !n.Notification.IsRead).ToList();
                unread.ForEach(n => n.Notification.IsRead = true);
                return Results.Ok(new { marked = unread.Count });
            }
        });
    }

    private static IEnumerable<NotificationRecord> Mine(Store store, ClaimsPrincipal user, string? userEmail)
    {
        var tenantId = user.TenantId();
        var email = user.EmailOrCaller(userEmail);
        return store.Notifications.Where(n => n.TenantId == tenantId && string.Equals(n.UserEmail, email, StringComparison.OrdinalIgnoreCase));
    }
}
