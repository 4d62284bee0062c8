/*
 * Acknowledgement read from an AckActiveDeviceChanged element. It adds a numeric HSSTATUS and a
 * headset path string to the AckBase fields.
 */
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Acknowledge
{
    [XmlRoot("AckActiveDeviceChanged")]
    public class AckActiveDeviceChanged : AckBase
    {
        [XmlElement("HSSTATUS", typeof(int))]
        public int HsStatus { get; set; }

        /// <summary>
        /// True only when HSSTATUS is exactly 1, and false for any other value. XmlIgnore keeps it
        /// out of the XML.
        /// </summary>
        [XmlIgnore]
        public bool HsStatusIsSennheiser => HsStatus == 1;

        [XmlElement("HeadsetPath", typeof(string))]
        public string HeadsetPath { get; set; }
    }
}
