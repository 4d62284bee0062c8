/*
 * Request ReqCallHeld, sent with SFID, ReqID and the held call's ID.
 */
using LanbeNo.Ui.Sennheiser.Packages.Acknowledge;
using System;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Request {
  [XmlRoot("ReqCallHeld")]
  public class ReqCallHeld : ReqSfBase<AckCallHeld> {
    /// <summary>
    /// XmlSerializer needs a parameterless constructor to deserialize this type.
    /// </summary>
    public ReqCallHeld() {
    }

    public ReqCallHeld(String callId) {
      CallId = callId;
    }

    [XmlElement("CallID")]
    public String CallId { get; set; }
  }
}
