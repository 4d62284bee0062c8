using System.IO;

namespace LanbeNo.Ui.Infrastructure.Results
{
    /// <summary>
    /// Outcome of a voicemail or recording request: success is reported here, not by an
    /// exception.
    /// </summary>
    public abstract class AudioResult
    {
        protected AudioResult(bool success)
        {
            Success = success;
        }

        public bool Success { get; }
    }

    /// <summary>
    /// The downloaded audio with the server's content type and file name; Audio is null on failure.
    /// </summary>
    public class AudioDownloadResult : AudioResult
    {
        public AudioDownloadResult(bool success, string contentType, string filename, Stream audio = null) : base(success)
        {
            ContentType = contentType;
            Filename = filename;
            Audio = audio;
        }

        public string ContentType { get; }

        public string Filename { get; }

        public Stream Audio { get; }
    }

    public class AudioSetStatusResult : AudioResult
    {
        public AudioSetStatusResult(bool success) : base(success)
        {
        }
    }

    public class AudioForwardResult : AudioResult
    {
        public AudioForwardResult(bool success, string message = null, bool canRetry = false) : base(success)
        {
            Message = message;
            CanRetry = canRetry;
        }

        public string Message { get; }

        public bool CanRetry { get; }
    }

    public class AudioDeleteResult : AudioResult
    {
        public AudioDeleteResult(bool success) : base(success)
        {
        }
    }
}
