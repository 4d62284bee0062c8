/*
 * Event read from an EvtMuteSoftphone element, carrying only the headset path beyond the EvtSfBase
 * fields.
 */
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Events
{
    [XmlRoot("EvtMuteSoftphone")]
    public class EvtMuteSoftphone : EvtSfBase
    {
        [XmlElement("HeadsetPath")]
        public string HeadsetPath { get; set; }
    }
}
