using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Sennheiser
{
    /// <summary>
    /// Health report for the headset integration; adds nothing to the base HealthReport beyond
    /// passing its id.
    /// </summary>
    public class SennheiserHealthReport : HealthReport
    {
        public SennheiserHealthReport(string id) : base(id)
        {
        }
    }
}
