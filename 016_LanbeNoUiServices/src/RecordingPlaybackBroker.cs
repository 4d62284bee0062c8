/*
 * Keeps playback to one RecordedCall at a time. It remembers the recording that last started and
 * pauses it when a recording with a different Uri starts; Stopped forgets the remembered recording
 * if its Uri matches.
 */
using System;
using System.Threading.Tasks;
using Welnolin;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Helpers;
using LanbeNo.Ui.Services;

namespace LanbeNo.Ui.Services
{
    public class RecordingPlaybackBroker
    {
        private readonly LogWriter _log;
        private RecordedCall _lastInitiator = null;

        public RecordingPlaybackBroker()
        {
            _log = Platform.Current.GetLogWriter("ui")["VoicemailBroker"];
        }

        /// <summary>
        /// Called by PlayAsync before playback begins. Uris are compared with Equals, so a null
        /// initiator Uri also counts as different and pauses the previous recording; the initiator
        /// then becomes the remembered one.
        /// </summary>
        public async Task PlayingAsync(RecordedCall initiator)
        {
            if(_log.IsVerboseEnabled) _log.Verbose($"PlayAsync called in broker '{initiator?.Uri}'");
            if (_lastInitiator != null)
            {
                if (!_lastInitiator.Uri.Equals(initiator?.Uri))
                {
                    if(_log.IsVerboseEnabled) _log.Verbose($"Broker pausing '{_lastInitiator.Uri}'");  
                    await _lastInitiator.PauseAsync().ConfigureAwait(true);
                }
            }
            _lastInitiator = initiator;
        }

        public void Stopped(RecordedCall initiator)
        {
            if(_log.IsVerboseEnabled) _log.Verbose($"Stopped event called for broker '{initiator?.Uri}'");
            if (_lastInitiator != null && _lastInitiator.Uri.Equals(initiator?.Uri))
            {
                _lastInitiator = null;
            }
        }
    }
}
