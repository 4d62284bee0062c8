/*
 * Event read from an EvtListenerClosed element, carrying a free-text reason; it derives from
 * EvtBase directly.
 */
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Events
{
    [XmlRoot("EvtListenerClosed")]
    public class EvtListenerClosed : EvtBase
    {
        [XmlElement("Reason")]
        public string Reason { get; set; }
    }
}
