/*
 * Stopwatch-style clock with Start, Stop, Reset and elapsed milliseconds as a long.
 */
namespace Welnolin.Media
{
    public interface MediaSourceClock
    {
        long ElapsedMilliseconds { get; }

        bool IsRunning { get; }

        void Reset();

        void Start();

        void Stop();
    }
}
