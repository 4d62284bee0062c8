/*
 * Gives contact integrations access to the notification and health services.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface IContactIntegrationContext
    {
        INotificationService NotificationService { get; }
        IHealthService HealthService { get; }
    }
}
