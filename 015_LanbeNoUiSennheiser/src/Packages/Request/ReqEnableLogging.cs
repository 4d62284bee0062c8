/*
 * Request ReqEnableLogging, carrying the log file name besides SFID and ReqID.
 */
using LanbeNo.Ui.Sennheiser.Packages.Acknowledge;
using System;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Request {
  [XmlRoot("ReqEnableLogging")]
  public class ReqEnableLogging : ReqSfBase<AckEnableLogging> {
    [XmlElement("LogFileName")]
    public String LogFileName { get; set; }
  }
}
