using System;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// The whisper message played to the callee when a call is answered with whisper.
    /// </summary>
    public class WhisperOptions
    {
        public WhisperOptions(Uri fileUri)
        {
            FileUri = fileUri;
        }

        public Uri FileUri { get; }
    }
}
