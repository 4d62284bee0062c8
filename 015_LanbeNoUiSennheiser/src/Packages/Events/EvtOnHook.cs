/*
 * Event read from an EvtOnHook element, carrying a free-text reason as a string.
 */
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Events
{
    [XmlRoot("EvtOnHook")]
    public class EvtOnHook : EvtSfBase
    {
        [XmlElement("Reason")]
        public string Reason { get; set; }
    }
}
