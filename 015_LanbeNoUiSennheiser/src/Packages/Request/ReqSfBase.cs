/*
 * Base types for requests that carry an SFID element on top of the ReqID from ReqBase.
 */
using LanbeNo.Ui.Sennheiser.Packages.Acknowledge;
using System.Xml;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Request {
  public abstract class ReqSfBase : ReqBase {
    [XmlElement("SFID")]
    public int SfId { get; set; }
  }

  /// <summary>
  /// The type parameter names the paired acknowledgement type; no members are added.
  /// </summary>
  public abstract class ReqSfBase<T> : ReqSfBase where T : AckBase
  {
  }
}
