using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Jabra
{
    /// <summary>
    /// Health report for the headset integration; adds nothing to the base HealthReport beyond
    /// passing its id.
    /// </summary>
    public class JabraHealthReport : HealthReport
    {
        public JabraHealthReport(string id) : base(id)
        {
        }
    }
}
