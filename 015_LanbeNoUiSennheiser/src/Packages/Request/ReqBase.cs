/*
 * Base types for request packages: each request carries a ReqID element.
 */
using LanbeNo.Ui.Sennheiser.Packages.Acknowledge;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Request {
  public abstract class ReqBase : SchemaBase {
    [XmlElement("ReqID")]
    public int ReqId { get; set; }
  }

  /// <summary>
  /// The type parameter names the acknowledgement type paired with a request; the class adds no
  /// members.
  /// </summary>
  public abstract class ReqBase<T> : ReqBase where T : AckBase
  {
  }
}
