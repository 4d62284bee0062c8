/*
 * Request ReqSFLoggedOut, carrying only SFID and ReqID.
 */
using LanbeNo.Ui.Sennheiser.Packages.Acknowledge;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Request {
  [XmlRoot("ReqSFLoggedOut")]
  public class ReqSfLoggedOut : ReqSfBase<AckSFLoggedOut> {
  }
}
