using System;

namespace LanbeNo.Ui.Infrastructure.Events {
    using System.Diagnostics;

    using Welnolin.Media;
    using MediaDeviceKind = LanbeNo.Ui.Infrastructure.MediaDeviceKind;

    /// <summary>
    /// Event arguments for the <see cref="GlobalEvents.SelectedDeviceChanged" /> event.
    /// </summary>
    [DebuggerStepThrough]
    public class SelectedDeviceChangedEventArgs : EventArgs {
        #region Constructors and Destructors

        /// <summary>
        /// Construtor
        /// </summary>
        public SelectedDeviceChangedEventArgs() {
            // Unknown kind and null devices are the baseline that the other constructors build on
            // through constructor chaining.
            Kind = MediaDeviceKind.Unknown;
            OldDevice = null;
            NewDevice = null;
        }

        /// <summary>
        /// Construtor
        /// </summary>
        /// <param name="kind"></param>
        public SelectedDeviceChangedEventArgs(MediaDeviceKind kind)
            : this() {
            // Chaining to this() runs first, so both devices stay null unless a later constructor
            // sets them.
            Kind = kind;
        }

        /// <summary>
        /// Construtor
        /// </summary>
        /// <param name="kind"></param>
        /// <param name="oldDevice"></param>
        /// <param name="newDevice"></param>
        public SelectedDeviceChangedEventArgs(MediaDeviceKind kind, MediaDevice oldDevice, MediaDevice newDevice)
            : this(kind) {
            // Either device may be null, for example when no device was selected before or none is
            // selected afterwards.
            OldDevice = oldDevice;
            NewDevice = newDevice;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The kind of device that was changed
        /// </summary>
        public MediaDeviceKind Kind { get; }

        /// <summary>
        /// True when a previous device was in use.
        /// </summary>
        public bool HasOldDevice { get { return (OldDevice != null); } }

        /// <summary>
        /// Get the <see cref="MediaDevice"> device</see> that was used before.
        /// </summary>
        public MediaDevice OldDevice { get; }

        /// <summary>
        /// True when a device is now selected; false means the selection was removed.
        /// </summary>
        public bool HasNewDevice { get { return (NewDevice != null); } }

        /// <summary>
        /// Get the <see cref="MediaDevice"> device</see> that is now in use.
        /// </summary>
        public MediaDevice NewDevice { get; }

        #endregion
    }
}
