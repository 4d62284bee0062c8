/*
 * Base for response packages: each carries SFID, the ID it answers and a numeric return code.
 */
using LanbeNo.Ui.Sennheiser.Definitions;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Response {

  public abstract class RespBase : SchemaBase {
    [XmlElement("SFID")]
    public int SfId { get; set; }

    [XmlElement("IDForResponse")]
    public int IdForResponse { get; set; }

    [XmlElement("ReturnCode")]
    public int ReturnCodeInt { get; set; }

    /// <summary>
    /// Ignored by XmlSerializer, so only the integer goes on the wire; an integer with no matching
    /// enum member casts through unchanged.
    /// </summary>
    [XmlIgnore]
    public ReturnCode ReturnCode {
      get { return (ReturnCode)ReturnCodeInt; }
      set { ReturnCodeInt = (int)value; }
    }
  }
}
