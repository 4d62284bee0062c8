/*
 * Request ReqCallEnded, sent with SFID, ReqID and the ended call's ID.
 */
using LanbeNo.Ui.Sennheiser.Packages.Acknowledge;
using System;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Request {
  [XmlRoot("ReqCallEnded")]
  public class ReqCallEnded : ReqSfBase<AckCallEnded> {
    /// <summary>
    /// XmlSerializer needs a parameterless constructor to deserialize this type.
    /// </summary>
    public ReqCallEnded() {
    }

    public ReqCallEnded(String callId) {
      CallId = callId;
    }

    [XmlElement("CallID")]
    public String CallId { get; set; }
  }
}
