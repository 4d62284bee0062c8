/*
 * Kinds of return time: unspecific, added minutes, absolute time, next working day, until further
 * notice, or further.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public enum ReturnTimeType
    {
        Unspecific,
        AddMinutes,
        AbsoluteTime,
        NextWorkingDay,
        UntilFurtherNotice,

        Further
    }
}
