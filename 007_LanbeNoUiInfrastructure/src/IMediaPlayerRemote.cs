/*
 * Extends the media player controller with a name, InitializeRemote and disposal.
 */
using System;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IMediaPlayerRemote : IMediaPlayerController, IDisposable
    {
        string Name { get; }

        bool InitializeRemote();
    }
}
