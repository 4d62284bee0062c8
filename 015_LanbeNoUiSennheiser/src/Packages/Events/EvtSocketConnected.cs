/*
 * Event read from an EvtSocketConnected element that carries a numeric return code; it derives
 * from EvtBase directly.
 */
using System.Xml.Serialization;
using LanbeNo.Ui.Sennheiser.Definitions;

namespace LanbeNo.Ui.Sennheiser.Packages.Events
{
    [XmlRoot("EvtSocketConnected")]
    public class EvtSocketConnected : EvtBase
    {
        [XmlElement("ReturnCode")]
        public int ReturnCodeInt { get; set; }

        /// <summary>
        /// Typed, unserialized view over ReturnCodeInt. The cast does not validate, so 65536
        /// becomes Timeout and 13 becomes an unnamed value.
        /// </summary>
        [XmlIgnore]
        public Definitions.ReturnCode ReturnCode
        {
            get => (Definitions.ReturnCode)ReturnCodeInt;
            set => ReturnCodeInt = (int)value;
        }
    }
}
