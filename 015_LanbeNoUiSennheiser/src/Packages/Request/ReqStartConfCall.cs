/*
 * Request ReqStartConfCall, carrying the conference ID as a string besides SFID and ReqID.
 */
using LanbeNo.Ui.Sennheiser.Packages.Acknowledge;
using System;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Request {
  [XmlRoot("ReqStartConfCall")]
  public class ReqStartConfCall : ReqSfBase<AckStartConfCall> {
    [XmlElement("ConfID")]
    public String ConfId { get; set; }
  }
}
