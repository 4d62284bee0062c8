/*
 * Request ReqUnmuteHeadset, carrying only SFID and ReqID.
 */
using LanbeNo.Ui.Sennheiser.Packages.Acknowledge;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Request {
  [XmlRoot("ReqUnmuteHeadset")]
  public class ReqUnmuteHeadset : ReqSfBase<AckUnmuteHeadset> {
  }
}
