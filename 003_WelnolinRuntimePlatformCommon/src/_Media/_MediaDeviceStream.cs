/*
 * Wraps a derived stream's start and stop hooks so each call is logged at verbose level. Any
 * exception is logged as critical and not rethrown, so a caller of Start or Stop cannot tell
 * whether the stream actually started.
 */
using Welnolin.Media;
using Welnolin.Media.Codecs;
using Welnolin.Runtime;

namespace Welnolin.Runtime.Platform.Common._Media
{
  abstract class _MediaDeviceStream :
    RuntimeObject
  {
    protected abstract void StartStream();

    protected abstract void StopStream();

    protected _MediaDeviceStream(RuntimeObjectArgs args) :
      base(args)
    {
    }

    public void Start()
    {
      p_Log.Verbose("Start()");
      try
      {
        StartStream();
      }
      catch(System.Exception ex)
      {
        p_Log.Critical("failed to start stream", ex);
      }
    }

    public void Stop()
    {
      p_Log.Verbose("Stop()");
      try
      {
        StopStream();
      }
      catch (System.Exception ex)
      {
        p_Log.Critical("failed to stop stream", ex);
      }
    }
  }
}
