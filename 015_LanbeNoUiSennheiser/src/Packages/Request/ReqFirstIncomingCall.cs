/*
 * Request ReqFirstIncomingCall, carrying the call ID and caller name besides SFID and ReqID.
 */
using LanbeNo.Ui.Sennheiser.Packages.Acknowledge;
using System;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Request {
  [XmlRoot("ReqFirstIncomingCall")]
  public class ReqFirstIncomingCall : ReqSfBase<AckIncomingCall> {
    [XmlElement("CallID")]
    public String CallId { get; set; }

    [XmlElement("CallerName")]
    public String CallerName { get; set; }
  }
}
