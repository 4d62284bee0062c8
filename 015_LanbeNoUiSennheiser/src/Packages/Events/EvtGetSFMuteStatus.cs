/*
 * Event EvtGetSFMuteStatus carries SFID from its base, a response identifier and a headset path.
 */
using System;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Events {
  [XmlRoot("EvtGetSFMuteStatus")]
  public class EvtGetSFMuteStatus : EvtSfBase {
    [XmlElement("IDForResponse")]
    public int IdForResponse { get; set; }

    [XmlElement("HeadsetPath")]
    public String HeadsetPath { get; set; }
  }
}
