/*
 * Event read from an EvtInCallRejected element, carrying the rejected call's id and the headset
 * path as strings.
 */
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Events
{
    [XmlRoot("EvtInCallRejected")]
    public class EvtInCallRejected : EvtSfBase
    {
        [XmlElement("CallID")]
        public string CallId { get; set; }

        [XmlElement("HeadsetPath")]
        public string HeadsetPath { get; set; }
    }
}
