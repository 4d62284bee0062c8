/*
 * Base for events that also carry an SFID element.
 */
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Events {
  public abstract class EvtSfBase : EvtBase {
    [XmlElement("SFID")]
    public int SfId { get; set; }
  }
}
