/*
 * Acknowledgement read from an AckCallFailed element, carrying optional numeric call and
 * conference ids.
 */
using System.Diagnostics.Contracts;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Acknowledge
{
    [XmlRoot("AckCallFailed")]
    public class AckCallFailed : AckBase
    {
        /// <summary>
        /// Null when the element is missing or marked nil. This id is numeric, unlike the string
        /// call ids of the other acknowledgements.
        /// </summary>
        [XmlElement("CallID", IsNullable = true)]
        public int? CallId { get; set; }

        [XmlElement("ConfID", IsNullable = true)]
        public int? ConfId { get; set; }
    }
}
