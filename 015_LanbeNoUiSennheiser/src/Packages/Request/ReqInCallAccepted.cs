/*
 * Request ReqInCallAccepted, sent with SFID, ReqID and the accepted call's ID.
 */
using LanbeNo.Ui.Sennheiser.Packages.Acknowledge;
using System;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Request {
  [XmlRoot("ReqInCallAccepted")]
  public class ReqInCallAccepted : ReqSfBase<AckInCallAccepted> {
    /// <summary>
    /// XmlSerializer needs a parameterless constructor to deserialize this type.
    /// </summary>
    public ReqInCallAccepted() {
    }

    public ReqInCallAccepted(String callId) {
      CallId = callId;
    }

    [XmlElement("CallID")]
    public String CallId { get; set; }
  }
}
