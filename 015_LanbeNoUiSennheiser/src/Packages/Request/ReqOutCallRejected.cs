/*
 * Request ReqOutCallRejected, sent with SFID, ReqID and the rejected call's ID.
 */
using LanbeNo.Ui.Sennheiser.Packages.Acknowledge;
using System;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Request {
  [XmlRoot("ReqOutCallRejected")]
  public class ReqOutCallRejected : ReqSfBase<AckOutCallRejected> {
    /// <summary>
    /// XmlSerializer needs a parameterless constructor to deserialize this type.
    /// </summary>
    public ReqOutCallRejected() {
    }

    public ReqOutCallRejected(String callId) {
      CallId = callId;
    }

    [XmlElement("CallID")]
    public String CallId { get; set; }
  }
}
