/*
 * Event read from an EvtCallOnHold element, carrying the held call's id as a string.
 */
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Events
{
    [XmlRoot("EvtCallOnHold")]
    public class EvtCallOnHold : EvtSfBase
    {
        [XmlElement("CallID")]
        public string CallId { get; set; }
    }
}
