/*
 * Describes a call held in a group queue and the party behind it. Both types expose the shared
 * call-control operations and permission flags, and both are bindable and disposable. The call
 * adds its ID and queued time; the party adds call state, capabilities, root and current names and
 * addresses with presence flags, an active flag, connection time and interval, queued time and an
 * image.
 */
using Welnolin.LanbeNo.Softphone;
using System.ComponentModel;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IGroupCall : ILanbeNoObject, IEntity, INotifyPropertyChanged, ICallMethods, ICallPermissions, System.IDisposable
    {
        string CallId { get; }
        IGroupCallParty CallParty { get; }
        System.TimeSpan? QueuedTime { get; }
    }

    public interface IGroupCallParty : ILanbeNoObject, IEntity, INotifyPropertyChanged, ICallMethods, ICallPermissions, System.IDisposable
    {
        SPCallState State { get; }

        CallCapabilities Capabilities { get; }

        string RootName { get; }
        bool HasRootName { get; }
        string RootAddress { get; }
        bool HasRootAddress { get; }
        string Address { get; }
        bool HasAddress { get; }
        string Name { get; }
        bool HasName { get; }

        bool IsActive { get; }

        System.DateTime ConnectedAt { get; }
        System.TimeSpan? QueuedTime { get; }

        System.TimeSpan ConnectedInterval { get; }
        System.Windows.Media.Imaging.BitmapImage Image { get; }
    }
}
