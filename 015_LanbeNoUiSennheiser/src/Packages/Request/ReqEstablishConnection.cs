/*
 * Connection request declaring a name, icon and three feature flags; it derives from ReqBase, not
 * ReqSfBase, so it carries ReqID but no SFID.
 */
using LanbeNo.Ui.Sennheiser.Packages.Acknowledge;
using System;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Request {
  [XmlRoot("ReqEstablishConnection")]
  public class ReqEstablishConnection : ReqBase<AckEstablishConnection> {
    [XmlElement("SFName")]
    public String SfName { get; set; }

    [XmlElement("SFIconImage")]
    public String SfIconImage { get; set; }

    /// <summary>
    /// Matches "yes" in any letter case; anything else, including null, "true" or "1", yields
    /// false, so "YES" gives true and "Y" gives false.
    /// </summary>
    private static bool IsTrue(String s){
      return "yes".Equals(s,StringComparison.OrdinalIgnoreCase);
    }

    [XmlIgnore]
    public bool RedialSupportBool { get; set; }

    [XmlIgnore]
    public bool OffHookSupportBool { get; set; }

    [XmlIgnore]
    public bool MuteSupportBool { get; set; }

    /// <summary>
    /// The three string properties are the wire form of the bool flags: they are written as "Yes"
    /// or "No" and read back through IsTrue.
    /// </summary>
    [XmlElement("RedialSupport")]
    public String RedialSupport {
      get {
        return RedialSupportBool ? "Yes": "No";
      }
      set {
        RedialSupportBool = IsTrue(value);
      }
    }

    [XmlElement("OffHookSupport")]
    public String OffHookSupport {
      get {
        return OffHookSupportBool ? "Yes" : "No";
      }
      set {
        OffHookSupportBool = IsTrue(value);
      }
    }

    [XmlElement("MuteSupport")]
    public String MuteSupport {
      get {
        return MuteSupportBool ? "Yes" : "No";
      }
      set {
        MuteSupportBool = IsTrue(value);
      }
    }
  }
}
