/*
 * Acknowledgement read from an AckHeldConfCallResumed element, carrying the resumed conference id
 * as a string.
 */
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Acknowledge
{
    [XmlRoot("AckHeldConfCallResumed")]
    public class AckHeldConfCallResumed : AckBase
    {
        [XmlElement("ConfID")]
        public string ConfId { get; set; }
    }
}
