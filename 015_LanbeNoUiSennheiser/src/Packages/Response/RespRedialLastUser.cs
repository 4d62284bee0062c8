/*
 * Response RespRedialLastUser, adding whom the redialled call was placed to.
 */
using System;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Response {
    [XmlRoot("RespRedialLastUser")]
    public class RespRedialLastUser : RespBase {
        [XmlElement("CallPlacedTo")]
        public String CallPlacedTo { get; set; }
  }
}
