/*
 * Request ReqDisableLogging, which carries only the SFID and ReqID from its bases.
 */
using LanbeNo.Ui.Sennheiser.Packages.Acknowledge;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Request {
  [XmlRoot("ReqDisableLogging")]
    public class ReqDisableLogging : ReqSfBase<AckDisableLogging> {}
}
