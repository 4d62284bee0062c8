/*
 * Response RespOffHook, with only the fields from RespBase.
 */
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Response {
    [XmlRoot("RespOffHook")]
    public class RespOffHook : RespBase {
  }
}
