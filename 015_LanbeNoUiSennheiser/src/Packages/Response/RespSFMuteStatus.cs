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
    /// Written as "Yes" or "No". XmlSerializer writes only properties it can also set, so the
    /// setter reads the value back the same way.
    /// </summary>
    [XmlElement("Mute")]
    public String Mute {
      get => MuteBool ? "Yes" : "No";
      set => MuteBool = "yes".Equals(value, StringComparison.OrdinalIgnoreCase);
    }
  }
}
