/*
 * Acknowledgement for terminating the connection; it carries only the AckBase fields.
 */
using System.Diagnostics.Contracts;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages.Acknowledge
{
    [XmlRoot("AckTerminateConnection")]
    public class AckTerminateConnection : AckBase
    {
    }
}
