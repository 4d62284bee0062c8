/*
 * Request ReqInCallRejected, sent with SFID, ReqID and the rejected call's ID.
 */
using LanbeNo.Ui.Sennheiser.Packages.Acknowledge;
using System;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Request {
  [XmlRoot("ReqInCallRejected")]
  public class ReqInCallRejected : ReqSfBase<AckInCallRejected> {
    /// <summary>
    /// XmlSerializer needs a parameterless constructor to deserialize this type.
    /// </summary>
    public ReqInCallRejected() {
    }

    public ReqInCallRejected(String callId) {
      CallId = callId;
    }

    [XmlElement("CallID")]
    public String CallId { get; set; }
  }
}
