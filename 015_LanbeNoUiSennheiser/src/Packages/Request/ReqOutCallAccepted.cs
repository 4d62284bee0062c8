/*
 * Request ReqOutCallAccepted, sent with SFID, ReqID and the accepted call's ID.
 */
using LanbeNo.Ui.Sennheiser.Packages.Acknowledge;
using System;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Request {
  [XmlRoot("ReqOutCallAccepted")]
  public class ReqOutCallAccepted : ReqSfBase<AckOutCallAccepted> {
    /// <summary>
    /// XmlSerializer needs a parameterless constructor to deserialize this type.
    /// </summary>
    public ReqOutCallAccepted() {
    }

    public ReqOutCallAccepted(String callId) {
      CallId = callId;
    }

    [XmlElement("CallID")]
    public String CallId { get; set; }
  }
}
