/*
 * Event for a disconnected headset, carrying its name, type and path; it derives from EvtBase, so
 * it has no SFID.
 */
using System;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Events {
    [XmlRoot("EvtHeadsetDiconnected")]
    public class EvtHeadsetDiconnected : EvtBase {
        [XmlElement("HeadsetName")]
        public String HeadsetName { get; set; }

        [XmlElement("HeadsetType")]
        public String HeadsetType { get; set; }

        [XmlElement("HeadsetPath")]
        public String HeadsetPath { get; set; }
  }
}
