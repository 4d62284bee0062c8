/*
 * Event for an incoming call accepted on off-hook, carrying the call ID and headset path plus SFID
 * from EvtSfBase.
 */
using System;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Events {
    [XmlRoot("EvtInCallAcceptedOnOffhook")]
    public class EvtInCallAcceptedOnOffhook : EvtSfBase {
        [XmlElement("CallID")]
        public String CallId { get; set; }

        [XmlElement("HeadsetPath")]
        public String HeadsetPath { get; set; }
  }
}
