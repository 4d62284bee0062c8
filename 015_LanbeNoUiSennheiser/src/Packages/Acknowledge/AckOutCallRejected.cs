/*
 * Acknowledgement read from an AckOutCallRejected element, carrying the rejected call's id as a
 * string.
 */
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Acknowledge
{
    [XmlRoot("AckOutCallRejected")]
    public class AckOutCallRejected : AckBase
    {
        [XmlElement("CallID")]
        public string CallId { get; set; }
    }
}
