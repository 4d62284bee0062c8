/*
 * Request ReqHeldCallResumed, sent with SFID, ReqID and the resumed call's ID.
 */
using LanbeNo.Ui.Sennheiser.Packages.Acknowledge;
using System;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Request {
  [XmlRoot("ReqHeldCallResumed")]
  public class ReqHeldCallResumed : ReqSfBase<AckHeldCallResumed> {
    /// <summary>
    /// XmlSerializer needs a parameterless constructor to deserialize this type.
    /// </summary>
    public ReqHeldCallResumed() {
    }

    public ReqHeldCallResumed(String callId) {
      CallId = callId;
    }

    [XmlElement("CallID")]
    public String CallId { get; set; }
  }
}
