/*
 * Records a network interface as an Ok entry titled with its type and name, such as
 * Ethernet(eth0), with the local IP address as the subtitle.
 */
namespace LanbeNo.Ui.Services
{
    using System.Net;
    using System.Net.NetworkInformation;
    using LanbeNo.Ui.Infrastructure;

    public class NetworkInterfaceHealthReport : HealthReport
    {
        public NetworkInterfaceHealthReport(string id) : base(id)
        {
        }

        internal void SetData(NetworkInterface targetInterface, IPAddress localIpAddress)
        {
            Title = $"{targetInterface.NetworkInterfaceType}({targetInterface.Name})";
            Subtitle = localIpAddress.ToString();
            State = HealthStatus.Ok;
        }
    }
}
