/*
 * A Plantronics health report that adds nothing to HealthReport except passing its id through.
 */
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Plantronics
{
    public class PlantronicsHealthReport : HealthReport
    {
        public PlantronicsHealthReport(string id) : base(id)
        {
        }
    }
}
