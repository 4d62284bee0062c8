/*
 * Request reporting a failed call, with optional call and conference IDs and a reason string.
 */
using LanbeNo.Ui.Sennheiser.Packages.Acknowledge;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Request {
  [XmlRoot("ReqCallFailed")]
  public class ReqCallFailed : ReqSfBase<AckCallFailed> {
    /// <summary>
    /// With IsNullable set, a null value is written as an empty element marked xsi:nil rather than
    /// left out.
    /// </summary>
    [XmlElement("CallID", IsNullable = true)]
    public int? CallId { get; set; }

    [XmlElement("ConfID", IsNullable = true)]
    public int? ConfId { get; set; }

    [XmlElement("Reason")]
    public string Reason { get; set; }
  }
}
