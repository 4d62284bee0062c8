/*
 * Base for audio playback streams whose derived types accept frames through Test and Write. The
 * URI-based play calls complete at once, with a null playback and a zero duration. Codec builds a
 * new PCMCodec on each read.
 */
using Welnolin.Media;
using Welnolin.Media.Codecs;
using System.Threading;
using System.Threading.Tasks;

namespace Welnolin.Runtime.Platform.Common._Media
{
  abstract class _AudioPlaybackStream :
    _MediaDeviceStream,
    MediaDevicePlaybackStream
  {
    public abstract MediaFrameResult Test(MediaFrame frame);

    public abstract MediaFrameResult Write(MediaFrame frame);

    public virtual PCMCodec Codec 
      { get { return new PCMCodec(8000, 16, 1, true, false); } }

    //--------------------------------------------------------------------------
    protected _AudioPlaybackStream(RuntimeObjectArgs args) :
      base(args)
    {
    }

    public Task<MediaPlayback> BeginPlayAsync(
      System.Uri sourceUri, 
      bool loop,
      System.AsyncCallback callback,
      object state,
      CancellationToken cancellationToken = default(CancellationToken),
      System.IProgress<IO.StreamProgress> progress = null,
      long initialPosition = 0)
    {
      // Callers get a completed task whose result is null, so the playback must be checked for
      // null before use.
      return Task.FromResult((MediaPlayback)null);
    }

    public System.TimeSpan EndPlay(System.IAsyncResult ar)
    {
      return System.TimeSpan.Zero;
    }

    public Task<System.TimeSpan> EndPlayAsync(System.IAsyncResult ar)
    {
      return Task.FromResult(System.TimeSpan.Zero);
    }

    public virtual void SetDecoder(Decoder decoder)
    {
    }
  }
}
