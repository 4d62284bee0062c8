using System;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Response {
  /// <summary>
  /// Mute status reply, with the flag carried as text.
  /// </summary>
  [XmlRoot("RespSFMuteStatus")]
  public class RespSFMuteStatus : RespBase {
    [XmlIgnore]
    public bool MuteBool { get; set; }

    /// <summary>
    /// A get-only property with no setter, so a received Mute value is not read back into MuteBool.
    /// </summary>
    [XmlElement("Mute")]
    public String Mute => MuteBool ? "Yes" : "No";
  }
}
