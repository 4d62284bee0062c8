using System;
using LanbeNo.Ui.Sennheiser.Packages.Acknowledge;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Request {
  /// <summary>
  /// Its acknowledgement type is shared with ReqInCallAccepted.
  /// </summary>
  [XmlRoot("ReqDNDIncomingCallAccepted")]
  public class ReqDndIncomingCallAccepted : ReqSfBase<AckInCallAccepted> {
    /// <summary>
    /// Sent as 1 when HsStatusIsSennheiser is set, else 0. Its setter is empty, so it is not read back when
    /// deserializing.
    /// </summary>
    [XmlElement("HSSTATUS")]
    public int HsStatus { get { return HsStatusIsSennheiser ? 1 : 0; } set { } }

    [XmlIgnore]
    public bool HsStatusIsSennheiser { get; set; }

    [XmlElement("CallID")]
    public String CallId { get; set; }
  }
}
