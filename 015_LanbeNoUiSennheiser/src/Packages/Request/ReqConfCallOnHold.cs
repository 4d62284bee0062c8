/*
 * Request putting a conference call on hold, identified by an integer ConfID.
 */
using LanbeNo.Ui.Sennheiser.Packages.Acknowledge;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Request {
  [XmlRoot("ReqConfCallOnHold")]
  public class ReqConfCallOnHold : ReqSfBase<AckConfCallOnHold> {
    [XmlElement("ConfID", typeof(int))]
    public int ConfId { get; set; }
  }
}
