/*
 * Base for audio capture streams that keeps mute, volume and silence-suppression state and raises
 * a property change only when a value actually changes. The playback members of the capture
 * interface complete at once without playing anything. Real capture comes from derived streams
 * through the start and stop hooks of _MediaDeviceStream.
 */
using System.Threading;
using System.Threading.Tasks;
using Welnolin.Media;
using Welnolin.Media.Codecs;
using Welnolin.Runtime;

namespace Welnolin.Runtime.Platform.Common._Media
{
  abstract class _AudioCaptureStream :
    _MediaDeviceStream,
    MediaCaptureStream
  {
    /// <summary>
    /// Starts at 1; any float is accepted, and assigning an equal value raises no PropertyChanged.
    /// </summary>
    private float m_volume = 1f;
    private bool m_isMuted;
    private bool m_silenceSuppression;

    //--------------------------------------------------------------------------
    public virtual PCMCodec Codec
      { get { return new PCMCodec(8000, 16, 1, true, false); } }

    //--------------------------------------------------------------------------
    public virtual bool IsMuted
      { get { return m_isMuted; } }

    //--------------------------------------------------------------------------
    public virtual bool SilenceSuppression
    { 
      get { return m_silenceSuppression; }
      set
      {
        // Assigning the current value returns early, so listeners see one SilenceSuppression event
        // per real change.
        if (m_silenceSuppression == value)
          return;
        m_silenceSuppression = value;
        InvokePropertyChanged("SilenceSuppression");
      }
    }

    //--------------------------------------------------------------------------
    public virtual float Volume
    { 
      get { return m_volume; }
      set
      {
        // Only an exactly equal float is skipped; any other value is stored and raises Volume.
        if (m_volume == value)
          return;
        m_volume = value;
        InvokePropertyChanged("Volume");
      }
    }

    //--------------------------------------------------------------------------
    protected _AudioCaptureStream(RuntimeObjectArgs args) :
      base(args)
    {
    }

    //--------------------------------------------------------------------------
    public bool Mute()
    {
      // Always returns true; IsMuted is raised only when the stream goes from unmuted to muted.
      if (!m_isMuted)
      {
        m_isMuted = true;
        InvokePropertyChanged("IsMuted");
      }
      return true;
    }

    //--------------------------------------------------------------------------
    Task<MediaPlayback> MediaCaptureStream.BeginPlayAsync(
      System.Uri sourceUri,
      bool loop,
      System.AsyncCallback callback,
      object state,
      CancellationToken cancellationToken,
      System.IProgress<IO.StreamProgress> progress,
      long initialPosition,
      bool useDeviceStream)
    {
      // Completes synchronously with a NullMediaPlayback that holds the caller's state and loop
      // flag.
      return Task.FromResult((MediaPlayback)new NullMediaPlayback(null, state, loop));
    }

    //--------------------------------------------------------------------------
    Task<System.TimeSpan> MediaCaptureStream.EndPlayAsync(System.IAsyncResult ar)
    {
      // Reports zero elapsed time for any result passed in.
      return Task.FromResult(System.TimeSpan.Zero);
    }

    //--------------------------------------------------------------------------
    public void SetEncoder(Encoder encoder)
    {
    }

    //--------------------------------------------------------------------------
    public virtual void SetReceiverStream(MediaStream stream)
    {
    }

    //--------------------------------------------------------------------------
    public bool SetSourceStream(System.IO.Stream stream, bool loop)
    {
      return false;
    }

    //--------------------------------------------------------------------------
    public bool Unmute()
    {
      // Mirrors Mute: always returns true, with IsMuted raised only when leaving the muted state.
      if (m_isMuted)
      {
        m_isMuted = false;
        InvokePropertyChanged("IsMuted");
      }
      return true;
    }
  }
}
