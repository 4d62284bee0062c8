/*
 * Frame outcome codes; Success, None and Ok are all 0, so a zero-initialized result reads as
 * success.
 */
namespace Welnolin.Media
{
    public enum MediaFrameResult
    {
        Success,
        None = Success,
        Ok = Success,

        [TODO("too generic")]
        Dropped,

        NoFrame,
        OutOfOrder,
        Lost,
        Error,
        TooLate,
        TooEarly,
        BlockUnalignment,
        BufferOverflow,
        BufferUnderflow,
        NoBuffer,
        Partial,
        Reset,
        Duplicate,
        Failure,
        Rejected,
        Empty,
        EndOfFile,
        Disposed,
        NotInitialized,
        UnableToStart,
        BufferTooSmall,
        /// <summary>
        /// This is the last member, with value 23: Dropped is 1, and each member after it counts up
        /// by one.
        /// </summary>
        Synchronous
    }
}
