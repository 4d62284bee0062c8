/*
 * Acknowledgement read from an AckCallEnded element, carrying the call id as a string.
 */
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Acknowledge
{
    [XmlRoot("AckCallEnded")]
    public class AckCallEnded : AckBase
    {
        [XmlElement("CallID")]
        public string CallId { get; set; }
    }
}
