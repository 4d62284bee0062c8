using System;
using Welnolin;
using iTunesLib;

namespace LanbeNo.Ui.Media.Remotes.ITunes
{
    public partial class ITunesMediaPlayerRemote
    {
        /// <summary>
        /// Connects to the running player and hooks its play and stop events; drops the connection
        /// once the player has quit. Never starts the player.
        /// </summary>
        private void ConnectToItunesIfStarted()
        {
            if(!IsItunesStarted())
            {
                DisconnectFromItunes();
                return;
            }

            if(_Itunes != null) return;

            try
            {
                if(_log.IsVerboseEnabled) _log.Verbose("Connecting to iTunes");

                var itunes = new iTunesApp();
                itunes.OnPlayerPlayEvent += ItunesOnPlayerPlayEvent;
                itunes.OnPlayerStopEvent += ItunesOnPlayerStopEvent;
                _Itunes = itunes;
            }
            catch(Exception ex)
            {
                _log.Error("Failed to connect to iTunes", ex);
            }
        }

        private void DisconnectFromItunes()
        {
            if(_Itunes == null) return;

            if(_log.IsVerboseEnabled) _log.Verbose("iTunes has quit, disconnecting");

            _Itunes.OnPlayerPlayEvent -= ItunesOnPlayerPlayEvent;
            _Itunes.OnPlayerStopEvent -= ItunesOnPlayerStopEvent;
            _Itunes = null;
        }
    }
}
