using Welnolin.IO;
using Welnolin.Media.Codecs;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Welnolin.Media
{
    /// <summary>
    /// Provides an implementation of the <see cref="MediaDevice"/> class that serves as a logical null object. 
    /// </summary>
    public class DummyMediaDevice : MediaDevice, INotifyPropertyChanged, MediaCaptureStream, MediaDeviceStream, MediaDevicePlaybackStream, MediaStream, IDisposable
    {
        #region Events
        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
        #region Constructors
        /// <summary>
        /// Initializes the <see cref="DummyMediaDevice"/> class. 
        /// </summary>
        /// <param name="kind">One of the <see cref="MediaDeviceKind"/> values that specifies the kind of the <see cref="DummyMediaDevice"/>.</param>
        public DummyMediaDevice(MediaDeviceKind kind)
        {
            // The kind is fixed for the device's lifetime; m_kind is readonly and has no setter.
            m_kind = kind;
        }
        #endregion
        #region Properties
        /// <summary>
        /// Gets the <see cref="MediaCaptureStream"/> that provides access to the captured media stream and the 
        /// device implementation. 
        /// </summary>
        /// <value>A <see cref="MediaCaptureStream"/> object that indicates the capture stream of the media 
        /// device.</value>
        /// <seealso cref="MediaDevicePlaybackStream"/>
        public MediaCaptureStream Capture
        {
            // Capture and Playback both return this device, so muting, volume and state are shared
            // between the two views.
            get { return this; }
        }
        /// <summary>
        /// Gets the <see cref="PCMCodec"/> object that represents the codec associated with the 
        /// <see cref="DummyMediaDevice"/>.
        /// </summary>
        /// <value>A <see cref="PCMCodec"/> object that represents the codec associated with this instance.
        /// </value>
        public PCMCodec Codec
        {
            get { return ms_Codec; }
        }
        /// <summary>
        /// Gets the unique identifier of the device.
        /// </summary>
        /// <value>A <see cref="String"/> object that specifies the unique device identifier or a null
        /// reference (<b>Nothing</b> in Visual Basic) if the device cannot be identified.</value>
        public string DeviceId
        {
            get { return m_deviceId; }
            set { SetProperty(ref m_deviceId, value, nameof(DeviceId)); }
        }
        /// <summary>
        /// Gets the display name of the device.
        /// </summary>
        /// <value>A <see cref="String"/> object that specifies the display name of the device or a 
        /// null reference (<b>Nothing</b> in Visual Basic) if no display name is available.</value>
        /// <seealso cref="DeviceId"/>
        public string DisplayName
        {
            get { return m_displayName; }
            set { SetProperty(ref m_displayName, value, nameof(DisplayName)); }
        }
        /// <summary>
        /// Gets a value that indicates whether the device is enabled for capturing or playback.
        /// </summary>
        /// <value>One of the <see cref="bool"/> values that indicates whether the device is enabled.
        /// The default value is <b>false</b>.</value>
        public bool Enabled
        {
            get { return m_enabled; }
            set { SetProperty(ref m_enabled, value, nameof(Enabled)); }
        }
        /// <summary>
        /// Gets a value that indicates whether the device is muted.
        /// </summary>
        /// <value>One of the <see cref="bool"/> values that indicates whether the device is muted.
        /// The default value is <b>false</b>.</value>
        public bool IsMuted
        {
            // Changed only by Mute and Unmute; there is no setter.
            get { return m_isMuted; }
        }
        /// <summary>
        /// Gets the kind of the media device.
        /// </summary>
        /// <value>One of the <see cref="MediaDeviceKind"/> values that specifies the device kind.</value>
        public MediaDeviceKind Kind
        {
            get { return m_kind; }
        }
        /// <summary>
        /// Gets the <see cref="MediaDevicePlaybackStream"/> that provides access to the playback media stream and 
        /// device implementation.
        /// </summary>
        /// <value>A <see cref="MediaDevicePlaybackStream"/> object that indicates the playback stream of the
        /// media device.</value>
        /// <seealso cref="MediaDevicePlaybackStream"/>
        public MediaDevicePlaybackStream Playback
        {
            // Same object as Capture; a change through either view shows through the other.
            get { return this; }
        }
        /// <summary>
        /// Gets a set of extensible properties that are associated with the current device.
        /// </summary>
        /// <value>An empty property store, because the dummy device has no extensible properties.</value>
        public Welnolin.Collections.Specialized.ReadOnlyPropertyStore PropertyStore
        {
            // Returns the shared empty store instance, not one per device.
            get { return Welnolin.Collections.Specialized.NullPropertyStore.Instance; }
        }
        /// <summary>
        /// Gets or sets the state of the media device.
        /// </summary>
        /// <value>One of the <see cref="MediaDeviceState"/> values that indicates the current device state.
        /// </value>
        public MediaDeviceState State
        {
            get { return m_state; }
            set
            {
                // Any state is accepted in any order; no transition is checked.
                SetProperty(ref m_state, value, nameof(State));
            }
        }
        /// <summary>
        /// Gets the reason for the media device state.
        /// </summary>
        /// <value>Always returns a <b>null</b> reference (<b>Nothing</b> in Visual Basic).</value>
        /// <seealso cref="State"/>
        public string StateReason
        {
            // No state ever carries a reason, whatever State is set to.
            get { return null; }
        }
        /// <summary>
        /// Gets a value that indicates whether silence suppression is enabled for the <see cref="MediaDevice"/>. 
        /// </summary>
        /// <value>One of the <see cref="bool"/> values that indicates the current state of silence suppression
        /// for the media device.</value>
        public bool SilenceSuppression
        {
            get { return m_silenceSuppression; }
            set { SetProperty(ref m_silenceSuppression, value, nameof(SilenceSuppression)); }
        }
        /// <summary>
        /// Gets or sets the volume level of the media device.
        /// </summary>
        /// <value>A single-precision floating point number (<see cref="float"/>) that indicates the current
        /// volume level of the media device.</value>
        public float Volume
        {
            get { return m_volume; }
            // No range check: negative values, values above any device maximum, and NaN are stored
            // and reported as given.
            set { SetProperty(ref m_volume, value, nameof(Volume)); }
        }
        #endregion
        #region Methods
        /// <summary>
        /// Activates the device for the specified caller. The dummy device needs no activation.
        /// </summary>
        /// <param name="caller">A <see cref="Object"/> object that contains a reference to the code which calls this 
        /// method.</param>
        /// <param name="callerName">A <see cref="string"/> object that contains the name of the method calling this 
        /// method. The default is the name of the current calling method.</param>
        /// <returns>An empty <see cref="IDisposable"/> object.</returns>
        public IDisposable Activate(object caller, [System.Runtime.CompilerServices.CallerMemberName]string callerName = null)
        {
            // caller and callerName are ignored; the returned object releases nothing when
            // disposed, so callers may dispose it any number of times.
            return Empty.Disposable;
        }
        /// <summary>
        /// Begins an asynchronous operation to play the specified source audio stream.
        /// </summary>
        /// <param name="sourceUri">A <see cref="Uri"/> that specifies the location of the media source.</param>
        /// <param name="loop">One of the <see cref="bool"/> values that specifies whether the source audio data
        /// should replay after the end of the data is reached.</param>
        /// <param name="callback">An <see cref="AsyncCallback"/> delegate that is invoked when the operation 
        /// completes.</param>
        /// <param name="state">A user-supplied object that distinguishes this particular asynchronous request from 
        /// other requests.</param>
        /// <param name="cancellationToken">A <see cref="CancellationToken"/> object that can be used to cancel the 
        /// request.</param>
        /// <param name="progress">A  <see cref="IProgress{T}"/> object that is used to return progress.</param>
        /// <param name="initialPosition">A value that specifies the position of the stream when the call is made.
        /// </param>
        /// <returns>A completed task whose result is a dummy playback. The callback, if any, is queued to the
        /// thread pool.</returns>
        /// <seealso cref="EndPlayAsync(IAsyncResult)"/>
        public Task<MediaPlayback> BeginPlayAsync(Uri sourceUri, bool loop, AsyncCallback callback, Object state, CancellationToken cancellationToken = default(CancellationToken), IProgress<StreamProgress> progress = null, long initialPosition = 0L)
        {
            // sourceUri, cancellationToken, progress and initialPosition are not read, so a null
            // or unreachable source still yields a finished playback.
            var value = new DummyMediaPlayback(loop, state);
            // The task is already complete when returned, so awaiting callers continue before the
            // queued callback has run.
            var retval = Task.FromResult((MediaPlayback)value);
            if (callback != null)
                Platform.Current.QueueUserThreadPool(new SendOrPostCallback((o) =>
                {
                    // The playback object queued as state is handed to the callback as its
                    // IAsyncResult, so this cast relies on DummyMediaPlayback being one.
                    callback((IAsyncResult)o);
                }), value);
            
            return retval;
        }
        /// <summary>
        /// Performs <see cref="IDisposable"/>-defined tasks; removes all property change handlers.
        /// </summary>
        public void Dispose()
        {
            // Removes every subscriber at once. Setters keep working afterwards but notify no one,
            // and calling Dispose again is harmless.
            PropertyChanged = null;
        }
        /// <summary>
        /// Ends a pending asynchronous operation to play the current source audio stream.
        /// </summary>
        /// <param name="ar">An <see cref="IAsyncResult"/> object that contains information about an asynchronous request.</param>
        /// <returns>Always <see cref="TimeSpan.Zero"/>.</returns>
        public TimeSpan EndPlay(IAsyncResult ar)
        {
            // ar is not read, so any result, null included, ends with a zero duration.
            return TimeSpan.Zero;
        }
        /// <summary>
        /// Ends a pending asynchronous operation to play the current source audio stream.
        /// </summary>
        /// <param name="ar">An <see cref="IAsyncResult"/> that contains information about an asynchronous request.</param>
        /// <returns>A completed task whose result is always <see cref="TimeSpan.Zero"/>.</returns>
        public Task<TimeSpan> EndPlayAsync(IAsyncResult ar)
        {
            return Task.FromResult(TimeSpan.Zero);
        }
        /// <summary>
        /// Marks the device as muted.
        /// </summary>
        /// <returns>Always <b>true</b>.</returns>
        public bool Mute()
        {
            // Reports success and raises the event even when the device is already muted.
            SetProperty(ref m_isMuted, true, nameof(IsMuted));
            return true;
        }
        /// <summary>
        /// Sets a codec that decodes media packets in the play stream. The dummy device ignores it.
        /// </summary>
        /// <param name="decoder">The media decoder to use to decode packets for the current stream.</param>
        public void SetDecoder(Decoder decoder)
        {
        }
        /// <summary>
        /// Sets a codec for coding by the specified play or record operation. The dummy device ignores it.
        /// </summary>
        /// <param name="encoder">The media encoder to use for the current stream.</param>
        public void SetEncoder(Encoder encoder)
        {
        }
        /// <summary>
        /// Sets a stream to supply audio samples when the media stream does not receive any media packets.
        /// The dummy device ignores it.
        /// </summary>
        /// <param name="stream">The receiver stream.</param>
        public void SetReceiverStream(MediaStream stream)
        {
        }
        /// <summary>
        /// Sets a stream to supply audio samples in place of media that is received from an active media source 
        /// device.
        /// </summary>
        /// <param name="stream">A <see cref="System.IO.Stream"/> object that contains the audio content to play.</param>
        /// <param name="loop"><b>true</b> to loop back to the stream at the end. <b>false</b> to stop.</param>
        /// <returns>Always <b>false</b>; the dummy device does not accept a source stream.</returns>
        public bool SetSourceStream(Stream stream, bool loop)
        {
            // Returning false tells the caller the stream was not taken. It is neither read nor
            // disposed here, so the caller keeps ownership.
            return false;
        }
        /// <summary>
        /// Captures a snapshot of diagnostic data about the current operation.
        /// </summary>
        /// <returns>An empty <see cref="Snapshot"/>.</returns>
        public Snapshot SnapshotStatistics()
        {
            return Snapshot.Empty;
        }
        /// <summary>
        /// Tests whether the specified media frame is valid for the current device and device state.
        /// </summary>
        /// <param name="frame">A <see cref="MediaFrame"/> object that contains a list of media packets.</param>
        /// <returns>Always <see cref="MediaFrameResult.Dropped"/>.</returns>
        public MediaFrameResult Test(MediaFrame frame)
        {
            // The frame is not inspected; a null or empty frame also gives Dropped.
            return MediaFrameResult.Dropped;
        }
        /// <summary>
        /// Marks the device as not muted.
        /// </summary>
        /// <returns>Always <b>true</b>.</returns>
        public bool Unmute()
        {
            // Reports success and raises the event even when the device is already unmuted.
            SetProperty(ref m_isMuted, false, nameof(IsMuted));
            return true;    
        }
        /// <summary>
        /// Writes media to the device.
        /// </summary>
        /// <param name="frame">A <see cref="MediaFrame"/> object that contains the media packets to write.</param>
        /// <returns>Always <see cref="MediaFrameResult.Dropped"/>.</returns>
        public MediaFrameResult Write(MediaFrame frame)
        {
            // Nothing is written or buffered; the frame, null included, is discarded.
            return MediaFrameResult.Dropped;
        }
        #endregion
        #region MediaCaptureStream
        /// <summary>
        /// Callers that reach the device through MediaCaptureStream get a NullMediaPlayback instead
        /// of a DummyMediaPlayback, and their callback is never invoked, unlike the public
        /// BeginPlayAsync. useDeviceStream and the other arguments are ignored.
        /// </summary>
        Task<MediaPlayback> MediaCaptureStream.BeginPlayAsync(Uri sourceUri, bool loop, AsyncCallback callback, object state, CancellationToken cancellationToken, IProgress<StreamProgress> progress, long initialPosition, bool useDeviceStream)
        {
            return Task.FromResult((MediaPlayback)new NullMediaPlayback(null, state, loop));
        }
        /// <summary>
        /// Completes at once with a zero duration for any argument, null included.
        /// </summary>
        Task<TimeSpan> MediaCaptureStream.EndPlayAsync(IAsyncResult ar)
        {
            return Task.FromResult(TimeSpan.Zero);
        }
        #endregion
        #region Fields
        private string m_deviceId;
        private string m_displayName;
        private bool m_enabled;
        private bool m_isMuted;
        private readonly MediaDeviceKind m_kind;
        private bool m_silenceSuppression;
        private MediaDeviceState m_state;
        private float m_volume;
        /// <summary>
        /// One codec instance is shared by all dummy devices, so every device's Codec returns the
        /// same object.
        /// </summary>
        private static readonly PCMCodec ms_Codec = new PCMCodec(8000, 16, 1, true, false);
        #endregion
        #region Methods
        /// <summary>
        /// Raises PropertyChanged on every assignment, with no equality check, so setting a
        /// property to the value it already holds still notifies subscribers once per call.
        /// </summary>
        private void SetProperty<T>(ref T field, T value, string propertyName)
        {
            field = value;
            // The handler is read once, so if Dispose clears the event on another thread between
            // the null check and the call, this does not throw.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
