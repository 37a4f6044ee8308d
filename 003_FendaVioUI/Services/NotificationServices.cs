/*
 * Relays each notification with its target key to all current event subscribers; with none
 * subscribed, Notify does nothing.
 */
namespace FendaVio.UI.Services
{
  public class RealTimeNotificationService
  {
    public event Action<string, FendaVio.Shared.Dtos.SystemNotificationDto>? OnNotificationReceived;

    public void Notify(string targetKey, FendaVio.Shared.Dtos.SystemNotificationDto notification)
    {
      OnNotificationReceived?.Invoke(targetKey, notification);
    }
  }
}
