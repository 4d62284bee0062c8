using System;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Controls the media players running beside the client, e.g. pausing music during a call.
    /// </summary>
    public interface IRemoteMediaPlayerService : IMediaPlayerController, IDisposable
    {
    }
}
