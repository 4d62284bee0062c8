/*
 * Holds one call's data: two identifiers fixed at construction, one string and one integer, plus
 * settable remote party details, initial direction and mute flag.
 */
namespace LanbeNo.Ui.Yealink
{
    public enum CallDirection { Incoming, Outgoing }

    public class Call
    {
        public Call( string wpCallId, int yealinkCallId )
        {
            WPCallId = wpCallId;
            YealinkCallId = yealinkCallId;
        }

        public string WPCallId { get; }

        public int YealinkCallId { get; }

        public string RemoteAddress { get; set; }

        public string RemoteName { get; set; }

        /// <summary>
        /// Defaults to Incoming, the enum's first member, until a caller sets it.
        /// </summary>
        public CallDirection InitialDirection { get; set; }

        public bool IsMuted { get; set; }
    }
}
