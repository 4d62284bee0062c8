/*
 * Shows one softphone line as a health entry titled with the line name: Idle is Ok and every other
 * state is Error.
 */
namespace LanbeNo.Ui.Services
{
    using Welnolin.LanbeNo.Softphone;
    using LanbeNo.Ui.Infrastructure;

    public class LineHealthReport : HealthReport
    {
        public LineHealthReport(string objectId) : base(objectId)
        {
        }

        internal void SetLine(SPLine line)
        {
            HealthStatus state = line.State == SPLineState.Idle
                ? HealthStatus.Ok
                : HealthStatus.Error;
            
            State = state;
            Title = line.Name;
            string subtitle;
            // The localized state text is used only for lines that are not idle and have such
            // text; otherwise the subtitle is the enum name, for example Idle.
            if (!string.IsNullOrWhiteSpace(line.StateLocalizedString ?? "") && line.State != SPLineState.Idle)
            {
                subtitle = line.StateLocalizedString ?? "";
            }
            else
            {
                subtitle = $"{line.State}";
            }
            Subtitle = subtitle;
        }
    }
}
