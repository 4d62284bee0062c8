namespace Welnolin.IO
{
    /// <summary>
    /// How far a transfer has got. TotalLength is 0 when unknown; Percentage is then 0.
    /// </summary>
    public struct StreamProgress
    {
        public readonly long CurrentPosition;

        public readonly long TotalLength;

        public StreamProgress(long currentPosition, long totalLength)
        {
            CurrentPosition = currentPosition;
            TotalLength = totalLength;
        }

        /// <summary>
        /// 0 to 100.
        /// </summary>
        public double Percentage => TotalLength > 0 ? CurrentPosition * 100.0 / TotalLength : 0.0;

        public override string ToString()
        {
            return CurrentPosition + "/" + TotalLength;
        }
    }
}
