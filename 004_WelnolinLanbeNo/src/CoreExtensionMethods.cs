/*
 * Adds work-schedule read and write calls to CoreModule. Both pass the same "workschedule" key,
 * together with the optional context and cancellation token, to the module's generic XML get and
 * post helpers, and return those helpers' tasks unchanged.
 */
namespace Welnolin.LanbeNo {
    using Welnolin.LanbeNo.Core;
    using Welnolin.LanbeNo.DataObjects;
    using System.Threading;
    using System.Threading.Tasks;

    public static class CoreExtensionMethods {
        public static Task<WPOutput<WorkSchedule>> GetWorkScheduleAsync(this CoreModule @this, DataObjectContext cx = default, CancellationToken cancellationToken = default(CancellationToken)) {
            return @this.GetXmlObject<WorkSchedule>("workschedule", cx, cancellationToken);
        }
        public static Task<WPResult> PostWorkScheduleAsync(this CoreModule @this, WorkSchedule schedule, DataObjectContext cx = default, CancellationToken cancellationToken = default(CancellationToken)) {
            return @this.PostXmlObject("workschedule", schedule, cx, cancellationToken);
        }
    }
}
