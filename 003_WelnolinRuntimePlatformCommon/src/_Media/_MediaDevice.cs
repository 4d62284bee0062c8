/*
 * Base for media devices that count activations. Each Activate call returns a handle; the first
 * active handle starts the device's stream, and disposing the last one stops it. Derived devices
 * set State and StateReason through SetState, which raises a change for each value that differs. A
 * manual-reset event starts signaled, is reset when a stream starts and is set again when it
 * stops.
 */
using Welnolin.Collections.Specialized;
using Welnolin.Media;
using Welnolin.Runtime;
using System;
using System.Threading;

#pragma warning disable 1591

namespace Welnolin.Runtime.Platform.Common._Media
{
  abstract class _MediaDevice :
     RuntimeObject,
     MediaDevice
  {
    /// <summary>
    /// Handle returned by Activate; its AfterDispose logs the caller name and undoes one
    /// activation.
    /// </summary>
    private sealed class _Activation : Auxiliary.DisposableOnce
    {
      private readonly object m_caller;
      private readonly _MediaDevice m_Device;
      private int m_disposed;
      private readonly LogWriter m_Log;

      public _Activation(LogWriter log, _MediaDevice device, object caller) :
        base(null)
      {
        m_Log = log;
        m_Device = device;
        m_caller = caller;
      }

      protected override void AfterDispose(bool disposing)
      {
        if (m_Log.IsVerboseEnabled)
          m_Log.Verbose(string.Format("_Activation.Dispose({0}): {1}", disposing, m_caller));
        m_Device.UpdateActivationState(false);
      }
    }

    /// <summary>
    /// Signaled means no stream is running, which is also the state before the first activation.
    /// </summary>
    private readonly ManualResetEventSlim m_WaitHandle = new ManualResetEventSlim(true);
    private MediaDeviceState m_state;
    private string m_stateReason;
    /// <summary>
    /// Number of outstanding activations; Enabled is true while it is above zero.
    /// </summary>
    private int m_enableCount;

    public abstract MediaCaptureStream Capture { get; }

    public abstract string DeviceId { get; }

    public bool Enabled 
    {
      get { return m_enableCount > 0; }
    }

    public abstract string DisplayName { get; }

    public abstract MediaDeviceKind Kind { get; }

    public abstract MediaDevicePlaybackStream Playback { get; }

    public ReadOnlyPropertyStore PropertyStore
      { get { return NullPropertyStore.Instance; } }

    public MediaDeviceState State
      { get { return m_state; } }

    public string StateReason
      { get { return m_stateReason; } }

    protected _MediaDevice(RuntimeObjectArgs args) :
      base(args)
    {
    }

    public IDisposable Activate(object caller, string callerName)
    {
      // A caller that is not a Type is replaced by its runtime type, so the name reads
      // 'Namespace.Class.callerName'; a null caller throws at GetType.
      if (!(caller is Type))
        caller = caller.GetType();
      string propertyName = ((Type)caller).FullName + "." + callerName;
      if (p_Log.IsDebugEnabled)
        p_Log.Debug("Activate: " + propertyName);

      // The stream starts before the handle exists, so a start failure throws from here and no
      // handle is returned.
      UpdateActivationState(true);
      return new _Activation(p_Log, this, propertyName);
    }
    
    //--------------------------------------------------------------------------
    protected abstract void StartStream();

    //--------------------------------------------------------------------------
    protected abstract void StopStream();

    public Snapshot SnapshotStatistics()
    {
      return Snapshot.Empty;
    }

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
      if (disposing)
        m_WaitHandle.Dispose();
    }

    protected void SetState(MediaDeviceState state, string reason = null)
    {
      var stateChanged = false;
      var stateReasonChanged = false;

      // Both values are stored before either event fires, so a State handler already sees the new
      // StateReason; omitting reason clears it to null.
      if (m_state != state)
      {
        if (p_Log.IsVerboseEnabled)
          p_Log.Verbose(string.Format("state changing from {0} to {1}", m_state, state));

        m_state = state;
        stateChanged = true;
      }

      if (m_stateReason != reason)
      {
        if (p_Log.IsVerboseEnabled)
          p_Log.Verbose("state reason chaging from '" + m_stateReason + "' to '" + reason + "'");

        m_stateReason = reason;
        stateReasonChanged = true;
      }

      if (stateChanged)
        InvokePropertyChanged("State");

      if (stateReasonChanged)
        InvokePropertyChanged("StateReason");
    }

    protected void StreamStarted()
    {
      m_WaitHandle.Reset();
    }

    protected void StreamStopped()
    {
      // Skips signaling after disposal, and the catch covers a handle disposed between the check
      // and Set.
      if (IsDisposed)
        return;
      try
      {
        m_WaitHandle.Set();
      }
      catch(ObjectDisposedException)
      {
      }
    }

    private void StartInternal()
    {
      StartStream();
    }

    private void StopInternal()
    {
      StopStream();
    }

    private void UpdateActivationState(bool enabled)
    {
      if (enabled)
      {
        ThrowIfDisposed();
        // Only the change from 0 to 1 starts the stream: two Activate calls start it once, and
        // disposing both handles brings the count back to 0 and stops it once.
        if (Interlocked.Increment(ref m_enableCount) == 1)
        {
          try
          {
            StartInternal();
          }
          catch
          {
            // Rolls the count back so a failed start leaves the device disabled and the next
            // Activate tries again.
            Interlocked.Decrement(ref m_enableCount);
            throw;
          }
          InvokePropertyChanged("Enabled");
        }
      }
      else
      {
        // An extra deactivation is logged as a warning and ignored rather than driving the count
        // negative.
        if (m_enableCount <= 0)
        {
          p_Log.Warn("unable to disable device since not enabled");
          return;
        }
        if (Interlocked.Decrement(ref m_enableCount) == 0)
        {
          StopInternal();
          InvokePropertyChanged("Enabled");
        }
      }

      if (p_Log.IsVerboseEnabled)
        p_Log.Verbose(string.Format("Enabled={0} m_enableCount={1}", enabled, m_enableCount));
    }
  }
}
