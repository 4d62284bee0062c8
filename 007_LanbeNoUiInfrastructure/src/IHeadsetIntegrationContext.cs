/*
 * Bundles the notification, health and media-device services with a per-call-id state lookup, for
 * a headset controller to receive in Initialize.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface IHeadsetIntegrationContext
    {
        INotificationService NotificationService { get; }

        IHealthService HealthService { get; }

        IMediaDeviceManager MediaDeviceManager { get; }

        WPSPCallState GetCallState(string callId);
    }
}
