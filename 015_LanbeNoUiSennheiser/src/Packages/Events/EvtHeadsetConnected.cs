/*
 * Event for a connected headset, carrying its name, type and path as XML elements; it derives from
 * EvtBase, so it has no SFID.
 */
using System;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Events {
    [XmlRoot("EvtHeadsetConnected")]
    public class EvtHeadsetConnected : EvtBase {
        [XmlElement("HeadsetName")]
        public String HeadsetName { get; set; }

        [XmlElement("HeadsetType")]
        public String HeadsetType { get; set; }

        [XmlElement("HeadsetPath")]
        public String HeadsetPath { get; set; }
  }
}
