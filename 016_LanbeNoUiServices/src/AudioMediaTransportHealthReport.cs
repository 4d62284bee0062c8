/*
 * Reports the media transport in use. The title is the transport name in upper case. The status is
 * Ok for UDP, Disabled for any other name, and Information when no transport is given.
 */
namespace LanbeNo.Ui.Services
{
    using System;
    using Welnolin.LanbeNo.Softphone;
    using LanbeNo.Ui.Infrastructure;

    public class AudioMediaTransportHealthReport : HealthReport
    {
        public AudioMediaTransportHealthReport(string id) : base(id)
        {
        }

        internal void SetMediaTransport(SPMediaTransport mediaTransport)
        {
            // These defaults, Information and an empty title, are what a null mediaTransport
            // leaves in place.
            HealthStatus status = HealthStatus.Information;
            string transportName = "";
            if (mediaTransport != null)
            {
                status = string.Equals("udp", mediaTransport.TransportName,
                    StringComparison.InvariantCultureIgnoreCase)
                    ? HealthStatus.Ok
                    : HealthStatus.Disabled;
                transportName = mediaTransport.TransportName.ToUpper();
            }

            this.Title = transportName;
            this.State = status;
        }
    }
}
