// Stand-in for the iTunes COM type library (Interop.iTunesLib.dll), as plain managed types.
// Every iTunesApp talks to the one running player, so the play state is shared by all of them;
// iTunes has no paused state, a pause shows as stopped.
namespace iTunesLib
{
    public enum ITPlayerState
    {
        ITPlayerStateStopped = 0,
        ITPlayerStatePlaying = 1,
        ITPlayerStateFastForward = 2,
        ITPlayerStateRewind = 3
    }

    public delegate void _IiTunesEvents_OnPlayerPlayEventEventHandler(object iTrack);

    public delegate void _IiTunesEvents_OnPlayerStopEventEventHandler(object iTrack);

    public class iTunesApp
    {
        private static ITPlayerState _playerState;

        public event _IiTunesEvents_OnPlayerPlayEventEventHandler OnPlayerPlayEvent;
        public event _IiTunesEvents_OnPlayerStopEventEventHandler OnPlayerStopEvent;

        public ITPlayerState PlayerState => _playerState;

        public void Play()
        {
            _playerState = ITPlayerState.ITPlayerStatePlaying;
            OnPlayerPlayEvent?.Invoke(null);
        }

        public void Pause() => Stopped();

        public void Stop() => Stopped();

        private void Stopped()
        {
            _playerState = ITPlayerState.ITPlayerStateStopped;
            OnPlayerStopEvent?.Invoke(null);
        }
    }
}
