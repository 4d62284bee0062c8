/*
 * Event read from an EvtRedialLastUser element, with an integer IDForResponse and the headset
 * path. It has the same shape as EvtOffHook, and a missing id also leaves 0.
 */
using System.Diagnostics.Contracts;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Events
{
    [XmlRoot("EvtRedialLastUser")]
    public class EvtRedialLastUser : EvtSfBase
    {
        [XmlElement("IDForResponse")]
        public int IdForResponse { get; set; }

        [XmlElement("HeadsetPath")]
        public string HeadsetPath { get; set; }
    }
}
