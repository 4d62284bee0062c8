/*
 * Plays the render stream through a CSCore output, with the stream's format fixed at 8000 Hz,
 * 16-bit mono. Enabling is reference counted: the first enable starts playback and the last
 * disable stops it. StartPlayback creates the output through CreateOut, hooks Stopped, marks the
 * stream started and calls Play; StopPlayback detaches the output and disposes it. The same wait
 * handle pattern as capture keeps a start from overlapping a pending stop, and Out_Stopped marks
 * the stream ended, releases the handle and reports stops nobody requested.
 */
using CSCore;
using CSCore.SoundOut;
using Welnolin.Collections.Specialized;
using Welnolin.Runtime.Platform.ClassicWindowsDesktop._Threading;
using System;
using System.Threading;

using _DeviceState = Welnolin.Media.MediaDeviceState;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Media._CSCore
{
	/// <summary>
	/// Base of the playback devices, whatever their output.
	/// </summary>
	internal abstract class _CSCoreRenderDevice : _CSCoreMediaDevice
	{
		protected _CSCoreRenderDevice(LogWriter log, _Args args)
			: base(log, args)
		{
		}
	}

	internal abstract class _CSCoreRenderDevice<T> : _CSCoreRenderDevice where T : class, ISoundOut
	{
		private readonly ManualResetEventSlim m_WaitHandle = new ManualResetEventSlim(true);
		/// <summary>
		/// Makes a second Dispose a no-op and lets ThrowIfDisposed reject enables after disposal.
		/// </summary>
		private bool m_disposed;
		/// <summary>
		/// Number of outstanding enables: two enables and one disable leave 1, and playback keeps
		/// running.
		/// </summary>
		private int m_enableCount;
		protected T p_Out;
		private readonly _CSCoreRenderStream m_PlaybackStream;
		private readonly _InvokeConsumer m_RestartInvoker;
		private int m_restartLock;
		private bool m_stopRequested;

		public override sealed Media.MediaCaptureStream Capture => throw new NotSupportedException();
		public override sealed bool Enabled => this.m_enableCount > 0;
		public override sealed Media.MediaDeviceKind Kind => Media.MediaDeviceKind.Playback;
		public override sealed Media.MediaDevicePlaybackStream Playback => this.m_PlaybackStream;

		protected _CSCoreRenderDevice(LogWriter log, _Args args)
			: base(log, args)
		{
			this.m_RestartInvoker = new _InvokeConsumer(log["_InvokeConsumer"], this.OnRestart, 500);
			var b = new WaveFormat(8000, 16, 1);
			var s = new _CSCoreRenderStream(log, this, b);
			this.p_PropertyStore.RegisterProviderAggregate(s);
			this.m_PlaybackStream = s;

			if (log.IsVerboseEnabled)
				log.Verbose("playback format: " + b);
		}

		protected abstract T CreateOut(IWaveSource source);

		public override void Restart()
		{
			this.p_Log.Verbose("Restart()");
			this.m_RestartInvoker.Invoke();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing == false)
				return;

			// A repeated Dispose returns here without touching the disposed handle again.
			if (this.m_disposed)
				return;

			this.m_disposed = true;
			this.m_RestartInvoker.Dispose();
			using (this.m_WaitHandle)
			{
				this.SetDeviceState(_DeviceState.Ended);
				this.StopPlayback();
			}
		}

		protected virtual bool StartPlayback()
		{
			this.p_Log.Verbose("StartPlayback()");
			this.ThrowIfDisposed();

			// Waits up to 1000 ms for a previous stop to complete.
			if (!this.m_WaitHandle.Wait(1000))
			{
				this.p_Log.Warn(nameof(this.StartPlayback) + ": timeout when waiting for wait handle");
				return false;
			}

			this.m_stopRequested = false;
			if (this.p_Out == null)
			{
				this.p_Out = this.CreateOut(this.m_PlaybackStream);
				if (this.p_Out == null)
					return false;

				this.p_Out.Stopped += this.Out_Stopped;
			}

			// An output already playing is left as is and the method returns true without
			// resetting the handle.
			if (this.p_Out.PlaybackState != PlaybackState.Playing)
			{
				try
				{
					this.m_PlaybackStream.DevicePlayStart();
					this.p_Out.Play();
					return true;
				}
				catch (Exception ex)
				{
					this.p_Log.Critical("unable to initiate play", ex);
					return false;
				}
				finally
				{
					this.m_WaitHandle.Reset();
				}
			}

			if (this.p_Log.IsDebugEnabled)
				this.p_Log.Debug($"{nameof(this.StartPlayback)}: output playback state: {this.p_Out.PlaybackState}");

			return true;
		}

		protected virtual void StopPlayback()
		{
			this.p_Log.Verbose("StopPlayback()");

			var preout = this.p_Out;
			if (preout == null)
			{
				this.p_Log.Verbose("p_Out == null");
				return;
			}

			this.m_stopRequested = true;
			// Clears p_Out only if it still holds the output read above.
			Interlocked.CompareExchange(ref this.p_Out, null, preout);
			using (preout)
			{
				if (preout.PlaybackState != PlaybackState.Stopped)
				{
					preout.Stop();
					// Returning here leaves the handle to Out_Stopped.
					return;
				}

				if (this.p_Log.IsDebugEnabled)
					this.p_Log.Debug($"{nameof(this.StopPlayback)}: output playback state: {preout.PlaybackState}");
			}

			try
			{
				// No Stop was issued, so no Stopped event will set the handle.
				this.m_WaitHandle.Set();
			}
			catch (ObjectDisposedException) { }
		}

		protected void ThrowIfDisposed()
		{
			if (this.m_disposed)
				throw new ObjectDisposedException(this.GetType().FullName);
		}

		protected override bool UpdateActivationState(bool enabled)
		{
			if (this.p_Log.IsVerboseEnabled)
				this.p_Log.Verbose($"UpdateActivationState({enabled})");

			var success = true;

			if (enabled)
			{
				this.ThrowIfDisposed();

				// Only the move from 0 to 1 starts playback; on failure the count is decremented
				// back to 0 and false is returned.
				if (Interlocked.Increment(ref this.m_enableCount) == 1)
				{
					if (this.StartPlayback())
					{
						_Events.MediaDeviceEnabled(this);
						this.InvokePropertyChanged(nameof(this.Enabled));
					}
					else
					{
						Interlocked.Decrement(ref this.m_enableCount);
						success = false;
					}
				}

				if (this.p_Log.IsVerboseEnabled)
					this.p_Log.Verbose("m_enableCount(true)=" + this.m_enableCount);
			}
			else
			{
				// Disabling at zero logs a warning and returns false without changing the count.
				if (this.m_enableCount <= 0)
				{
					this.p_Log.Warn("attempt to disable a disabled device");
					return false;
				}

				// Only the disable that brings the count to 0 stops playback.
				if (Interlocked.Decrement(ref this.m_enableCount) <= 0)
				{
					_Events.MediaDeviceDisabled(this);
					this.StopPlayback();
					this.InvokePropertyChanged(nameof(this.Enabled));
				}

				if (this.p_Log.IsVerboseEnabled)
					this.p_Log.Verbose("m_enableCount(false)=" + this.m_enableCount);
			}

			return success;
		}

		private void OnRestart(object state)
		{
			this.p_Log.Verbose("OnRestart()");

			if (!this.Enabled || Interlocked.CompareExchange(ref this.m_restartLock, 1, 0) != 0)
				// if ios issues a "disable" and "enable" soon one after other, allow only a single thread to try and restart the capture
				// two or more hanled tasks may try and get here, but only a single succeeds at changing the lock from 0 to 1
				return;

			try
			{
				// Restarts the output without changing the enable count; StopPlayback sets the
				// stop flag, so the resulting Stopped event is not reported as unexpected.
				this.StopPlayback();
				this.StartPlayback();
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

		private void Out_Stopped(object sender, PlaybackStoppedEventArgs e)
		{
			this.p_Log.Verbose("Out_Stopped()");

			// Read and cleared first, so the next start begins with the flag false.
			var stopRequested = this.m_stopRequested;
			this.m_stopRequested = false;
			try
			{
				((ISoundOut)sender).Stopped -= this.Out_Stopped;
				this.m_PlaybackStream.DevicePlayEnd();
			}
			catch (Exception ex)
			{
				this.p_Log.Error("unhandled exception in Out_Stopped", ex);
			}

			try
			{
				this.m_WaitHandle.Set();
			}
			catch (ObjectDisposedException) { }

			// Requested stops end here; any other stop is reported.
			if (stopRequested)
				return;

			this.p_Log.Info("output stopped without being requested");
			this.UnexpectedStopOccured();
		}
	}
}
