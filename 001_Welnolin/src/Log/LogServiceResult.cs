/*
 * Three outcomes; OK is 0, so a default value reads as OK.
 */
namespace Welnolin.Log
{
    public enum LogServiceResult
    {
        OK,
        Pending,
        Error
    }
}
