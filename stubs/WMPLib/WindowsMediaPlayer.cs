// Stand-in for the Windows Media Player COM type library (Interop.WMPLib.dll), as plain managed
// types. WindowsMediaPlayer is the player object (the OCX); every instance remotes the one running
// player, so the play state is shared by all of them.
namespace WMPLib
{
    public enum WMPPlayState
    {
        wmppsUndefined = 0,
        wmppsStopped = 1,
        wmppsPaused = 2,
        wmppsPlaying = 3
    }

    public interface IWMPControls
    {
        void play();
        void pause();
        void stop();
    }

    public interface IWMPPlayer4
    {
        IWMPControls controls { get; }
        WMPPlayState playState { get; }
        void close();
    }

    public class WindowsMediaPlayer : IWMPPlayer4, IWMPControls
    {
        private static WMPPlayState _playState;

        public IWMPControls controls => IsClosed ? null : this;
        public WMPPlayState playState => _playState;

        /// <summary>Set by close(): this object no longer controls the player.</summary>
        public bool IsClosed { get; private set; }

        public void close() { IsClosed = true; }

        public void play() { _playState = WMPPlayState.wmppsPlaying; }

        /// <summary>Only a playing player pauses.</summary>
        public void pause()
        {
            if (_playState == WMPPlayState.wmppsPlaying)
                _playState = WMPPlayState.wmppsPaused;
        }

        public void stop() { _playState = WMPPlayState.wmppsStopped; }
    }
}
