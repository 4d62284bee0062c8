using LanbeNo.Ui.Sennheiser.Packages.Acknowledge;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Request {
  [XmlRoot("ReqActiveDeviceChanged")]
  public class ReqActiveDeviceChanged : ReqSfBase<AckActiveDeviceChanged> {
    /// <summary>
    /// Sent as 1 when HsStatusIsSennheiser is set, else 0. Its setter is empty, so it is not read back when
    /// deserializing.
    /// </summary>
    [XmlElement("HSSTATUS")]
    public int HsStatus { get { return HsStatusIsSennheiser ? 1 : 0; } set { } }

    [XmlIgnore]
    public bool HsStatusIsSennheiser { get; set; }

    /// <summary>
    /// This is an int here, whereas the event types carry HeadsetPath as a string.
    /// </summary>
    [XmlElement("HeadsetPath")]
    public int HeadsetPath { get; set; }
  }
}
