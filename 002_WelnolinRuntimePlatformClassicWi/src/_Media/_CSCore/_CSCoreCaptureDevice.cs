/*
 * Streams audio from a CSCore input into the capture stream. Enabling creates the input through
 * CreateIn, subscribes to DataAvailable and Stopped, and starts recording. Each data block becomes
 * a MediaFrame, timestamped from a stopwatch in output samples, and goes to the current receiver:
 * the capture stream itself, or a SilenceSuppression filter wrapping it. Disabling requests a stop
 * and disposes the input; the Stopped handler unsubscribes, resets the clock and, on a pool
 * thread, releases the wait handle, updates state and reports stops nobody requested. StartCapture
 * waits on that handle, so a new start cannot overlap a stop still in progress.
 */
using CSCore.SoundIn;
using Welnolin.Collections.Specialized;
using Welnolin.Runtime.Platform.ClassicWindowsDesktop._Threading;
using System;
using System.Diagnostics;
using System.Threading;

using _FrameResult = Welnolin.Media.MediaFrameResult;
using _Receiver = Welnolin.Media.MediaStream;
using _DeviceState = Welnolin.Media.MediaDeviceState;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Media._CSCore
{
	/// <summary>
	/// Base of the capture devices, whatever their input: the capture stream reads silence
	/// suppression through it.
	/// </summary>
	internal abstract class _CSCoreCaptureDevice : _CSCoreMediaDevice
	{
		public abstract bool SilenceSuppression { get; set; }

		public abstract float Volume { get; set; }

		protected _CSCoreCaptureDevice(LogWriter log, _Args args)
			: base(log, args)
		{
		}
	}

	internal abstract class _CSCoreCaptureDevice<T> : _CSCoreCaptureDevice where T : class, ISoundIn
	{
		private readonly _CSCoreCaptureStream m_CaptureStream;
		private readonly Stopwatch m_Stopwatch = new Stopwatch();
		/// <summary>
		/// Starts true, so the filter is inserted as soon as a capture format is known.
		/// </summary>
		private bool m_silenceSuppression = true;
		private bool m_enabled;
		protected T p_In;
		private _Receiver m_Receiver;
		private readonly _InvokeConsumer m_RestartInvoker;
		private int m_restartLock;
		/// <summary>
		/// Starts set so the first StartCapture does not block; reset once recording starts, set
		/// again when a stop completes or when no stop had to be issued.
		/// </summary>
		private readonly ManualResetEventSlim m_WaitHandle = new ManualResetEventSlim(true);
		/// <summary>
		/// Zero until the first data block, then OutputSampleRate / 1000: at 48000 Hz this gives 48
		/// samples per millisecond.
		/// </summary>
		private float m_samplesPerMillisecond;
		/// <summary>
		/// Lets Capture_Stopped tell a stop requested by StopCapture from one the input raised by
		/// itself.
		/// </summary>
		private bool m_stopRequested;

		public override sealed Media.MediaCaptureStream Capture => this.m_CaptureStream;
		public override sealed Media.MediaDeviceKind Kind => Media.MediaDeviceKind.Capture;
		public override sealed bool Enabled => this.m_enabled;
		public override sealed Media.MediaDevicePlaybackStream Playback => throw new NotSupportedException();

		public override sealed bool SilenceSuppression
		{
			get => this.m_silenceSuppression;

			set
			{
				if (this.m_silenceSuppression == value)
					return;

				if (this.p_Log.IsVerboseEnabled)
					this.p_Log.Verbose("SilenceSuppression=" + value);

				this.m_silenceSuppression = value;
				// Rebuilds the receiver chain with the original raw format, so the change applies
				// from the next frame on.
				this.ActivateDsp(this.m_CaptureStream.OriginalRawFormat);
			}
		}

		protected _CSCoreCaptureDevice(LogWriter log, _Args args)
			: base(log, args)
		{
			this.m_RestartInvoker = new _InvokeConsumer(log["_InvokeConsumer"], this.OnRestart, 500);
			this.m_CaptureStream = new _CSCoreCaptureStream(log["CaptureStream"], this, this.p_PropertyStore);
			this.p_PropertyStore.RegisterProvider(this.m_CaptureStream);
			this.m_Receiver = this.m_CaptureStream;
		}

		protected abstract T CreateIn();

		public override void Restart()
		{
			this.p_Log.Verbose("Restart()");
			this.m_RestartInvoker.Invoke();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing == false)
				return;

			this.m_RestartInvoker.Dispose();
			using (this.m_WaitHandle)
			{
				this.SetDeviceState(_DeviceState.Ended);
				this.StopCapture();
			}
		}

		protected override bool UpdateActivationState(bool enabled)
		{
			if (this.m_enabled == enabled)
				return false;

			if (this.p_Log.IsVerboseEnabled)
				this.p_Log.Verbose("Enabled=" + enabled);

			// m_enabled is assigned inside the condition before StartCapture runs; a failed start
			// sets it back to false, but the change notification still fires and the method
			// returns true.
			if (this.m_enabled = enabled)
			{
				_Events.MediaDeviceEnabled(this);
				if (!this.StartCapture())
					this.m_enabled = false;
			}
			else
			{
				_Events.MediaDeviceDisabled(this);
				this.StopCapture();
			}

			this.InvokePropertyChanged(nameof(this.Enabled));
			return true;
		}

		private void ActivateDsp(CSCore.WaveFormat f)
		{
			// With suppression off, or no format yet, frames go straight to the capture stream.
			var n = (_Receiver)this.m_CaptureStream;
			if (this.m_silenceSuppression && f != null)
				n = new Media.Dsp.SilenceSuppression(n, f.SampleRate, f.BitsPerSample, f.Channels);

			this.m_Receiver = n;
		}

		private void Capture_DataAvailable(object sender, DataAvailableEventArgs e)
		{
			try
			{
				if (this.m_samplesPerMillisecond == 0)
					this.m_samplesPerMillisecond = (float)(this.m_CaptureStream.OutputSampleRate / 1000f); // hopefully never changes

				// When SetCaptureFormat returns true the receiver chain is rebuilt for e.Format
				// before this block is written.
				if (this.m_CaptureStream.SetCaptureFormat(e.Format))
					this.ActivateDsp(e.Format);

				var f = new Media.MediaFrame(e.Data, e.Offset, e.ByteCount, this.GetTimestamp(e.ByteCount), 0);
				// The frame is written only when Test returns None.
				if (this.m_Receiver.Test(f) == _FrameResult.None)
					this.m_Receiver.Write(f);
			}
			catch (Exception ex)
			{
				// Exceptions are logged and swallowed so they do not propagate into the input's
				// event raiser.
				this.p_Log.Error("unhandled exception when processing data: " + e.ByteCount, ex);
			}
		}

		private void Capture_Stopped(object sender, RecordingStoppedEventArgs e)
		{
			this.p_Log.Verbose("Capture_Stopped()");

			try
			{
				var soundIn = (ISoundIn)sender;
				soundIn.DataAvailable -= this.Capture_DataAvailable;
				soundIn.Stopped -= this.Capture_Stopped;
				this.m_CaptureStream.DeviceCaptureEnd();
				this.m_Stopwatch.Reset();
			}
			catch (Exception ex)
			{
				this.p_Log.Error("unhandled exception in Capture_Stopped", ex);
			}

			if (e.HasError)
				this.p_Log.Warn(nameof(this.Capture_Stopped), e.Exception);

			// The flag is read and cleared before the work item is queued, so a StartCapture that
			// follows is not affected by it.
			var stopRequested = this.m_stopRequested;
			this.m_stopRequested = false;
			ThreadPool.QueueUserWorkItem(o =>
			{
				this.p_Log.Verbose("Capture_Stopped: background thread enter");

				if (e.HasError == false && stopRequested == false) // if this.UnexpectedStopOccured() will be invoked it will take care of state update
				{
					try
					{
						this.UpdateActivationState(false);
					}
					catch (Exception ex)
					{
						this.p_Log.Critical("failed to disable capture device after capture stopped", ex);
					}
				}

				try
				{
					// Releases a StartCapture waiting for this stop; the handle may already be
					// disposed by Dispose, hence the caught exception.
					this.m_WaitHandle.Set();
				}
				catch (ObjectDisposedException) { }

				if (stopRequested == false)
				{
					this.p_Log.Info("capture stopped without being requested");
					this.UnexpectedStopOccured();
				}
			});
		}

		private long GetTimestamp(int count)
		{
			var _ = this.m_CaptureStream.OutputSampleRate;
			// After the first block the timestamp is elapsed milliseconds times samples per
			// millisecond: 250 ms at 48 samples/ms gives 12000.
			if (this.m_Stopwatch.IsRunning)
				return (long)(this.m_Stopwatch.ElapsedMilliseconds * this.m_samplesPerMillisecond);

			// The first block of a run marks the capture start, starts the stopwatch and gets
			// timestamp 0.
			this.m_CaptureStream.DeviceCaptureStart();
			this.m_Stopwatch.Start();
			return 0;
		}

		private void OnRestart(object state)
		{
			this.p_Log.Verbose("OnRestart()");

			// The lock is cleared in finally, so a failed restart does not block later ones.
			if (!this.Enabled || Interlocked.CompareExchange(ref this.m_restartLock, 1, 0) != 0)
				// if ios issues a "disable" and "enable" soon one after other, allow only a single thread to try and restart the capture
				// two or more hanled tasks may try and get here, but only a single succeeds at changing the lock from 0 to 1
				return;

			try
			{
				// Re-enables only when the disable actually changed state.
				if (this.UpdateActivationState(false))
					this.UpdateActivationState(true);
			}
			catch (Exception ex)
			{
				this.p_Log.Error("OnRestart unhandled exception", ex);
			}
			finally
			{
				this.m_restartLock = 0;
			}
		}

		private bool StartCapture()
		{
			// Waits up to 1000 ms for a previous stop to finish; on timeout the start fails.
			if (!this.m_WaitHandle.Wait(1000))
			{
				this.p_Log.Warn(nameof(this.StartCapture) + ": timeout when waiting for wait handle");
				return false;
			}

			this.m_stopRequested = false;
			// An existing input is reused; a null from CreateIn fails the start.
			if (this.p_In == null && (this.p_In = this.CreateIn()) == null)
				return false;

			this.p_In.DataAvailable += this.Capture_DataAvailable;
			this.p_In.Stopped += this.Capture_Stopped;

			// Start is called only from Stopped; the handle is reset afterwards, so the next start
			// waits for this run's Stopped event.
			if (this.p_In.RecordingState == RecordingState.Stopped)
			{
				this.p_In.Start();
				this.m_WaitHandle.Reset();
			}
			else
				if (this.p_Log.IsVerboseEnabled)
					this.p_Log.Verbose($"current recording state: {this.p_In.RecordingState}");

			return true;
		}

		private void StopCapture()
		{
			this.p_Log.Verbose("StopCapture()");
			var soundIn = this.p_In;
			if (soundIn == null)
			{
				this.p_Log.Verbose("p_In == null");
				return;
			}

			// Set before Stop so the Stopped handler sees the stop as requested.
			this.m_stopRequested = true;
			try
			{
				// The using disposes the input on every path, including the early return after
				// Stop, and finally clears p_In.
				using (soundIn)
				{
					var state = soundIn.RecordingState;
					if (state == RecordingState.Recording)
					{
						soundIn.Stop();
						// Returning here leaves the handle unset; Capture_Stopped sets it when the
						// stop completes.
						return;
					}

					if (this.p_Log.IsVerboseEnabled)
						this.p_Log.Verbose($"will not request stop recording since it is in state: {state}");
				}
			}
			finally
			{
				this.p_In = null;
			}

			try
			{
				// Reached only when no Stop was issued, so no Stopped event will come to set the
				// handle.
				this.m_WaitHandle.Set();
			}
			catch (ObjectDisposedException) { }
		}
	}
}
