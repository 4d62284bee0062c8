/*
 * Event read from an EvtOffHook element, with an integer IDForResponse and the headset path. A
 * missing IDForResponse leaves the value at 0.
 */
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Events
{
    [XmlRoot("EvtOffHook")]
    public class EvtOffHook : EvtSfBase
    {
        [XmlElement("IDForResponse")]
        public int IdForResponse { get; set; }

        [XmlElement("HeadsetPath")]
        public string HeadsetPath { get; set; }
    }
}
