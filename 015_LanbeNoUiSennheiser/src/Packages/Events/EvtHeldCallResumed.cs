/*
 * Event read from an EvtHeldCallResumed element, carrying the resumed call's id and the headset
 * path as strings.
 */
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Events
{
    [XmlRoot("EvtHeldCallResumed")]
    public class EvtHeldCallResumed : EvtSfBase
    {
        [XmlElement("CallID")]
        public string CallId { get; set; }

        [XmlElement("HeadsetPath")]
        public string HeadsetPath { get; set; }
    }
}
