/*
 * Base of the acknowledgement packets, holding the request id, the client id and the return code,
 * each mapped to its own XML element.
 */
using System.Xml.Serialization;
using LanbeNo.Ui.Sennheiser.Definitions;
using ReturnCode = LanbeNo.Ui.Sennheiser.Definitions.ReturnCode;

namespace LanbeNo.Ui.Sennheiser.Packages.Acknowledge
{
    public abstract class AckBase : SchemaBase
    {
        [XmlElement("ReqID")]
        public int ReqId { get; set; }

        [XmlElement("SFID")]
        public int SfId { get; set; }

        [XmlElement("ReturnCode")]
        public int ReturnCodeInt { get; set; }

        /// <summary>
        /// Typed view over ReturnCodeInt, which is the only one of the two that is serialized. The
        /// cast does no validation: 65536 reads as Timeout, while 13 gives an unnamed ReturnCode
        /// value.
        /// </summary>
        [XmlIgnore]
        public Definitions.ReturnCode ReturnCode
        {
            get => (Definitions.ReturnCode)ReturnCodeInt;
            set => ReturnCodeInt = (int)value;
        }
    }
}
