namespace LanbeNo.Ui.Infrastructure.Events
{
    using System;

    /// <summary>
    /// The auto-answer countdown: its state, the total time and the time left, in milliseconds.
    /// </summary>
    public class AutoAnswerProgressEventArgs : EventArgs
    {
        public AutoAnswerProgressEventArgs(AutoAnswerState state, double interval, double timeRemaining)
        {
            State = state;
            Interval = interval;
            TimeRemaining = timeRemaining;
        }

        public AutoAnswerState State { get; }

        public double Interval { get; }

        public double TimeRemaining { get; }
    }
}
