/*
 * Event read from an EvtCallEnded element. It names the ended call, its conference and the headset
 * path, all as strings.
 */
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Events
{
    [XmlRoot("EvtCallEnded")]
    public class EvtCallEnded: EvtSfBase
    {
        [XmlElement("CallID")]
        public string CallId { get; set; }

        [XmlElement("ConfID")]
        public string ConfId { get; set; }

        [XmlElement("HeadsetPath")]
        public string HeadsetPath { get; set; }
    }
}
