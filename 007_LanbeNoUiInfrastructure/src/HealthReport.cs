using System;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// One item of a health domain: an id, a state and the texts shown for it. Two reports are
    /// equal when all four match, so a domain skips an unchanged report.
    /// </summary>
    public class HealthReport : LanbeNoDataObject, IHealthReport
    {
        private HealthStatus _state;

        public HealthReport(string id)
        {
            ObjectId = id;
        }

        public HealthStatus State
        {
            get => _state;
            set => Set(ref _state, value);
        }

        public bool Equals(IHealthReport other)
        {
            return other != null
                && string.Equals(ObjectId, other.ObjectId)
                && State == other.State
                && string.Equals(Title, other.Title)
                && string.Equals(Subtitle, other.Subtitle);
        }

        public override bool Equals(object obj) => Equals(obj as IHealthReport);

        public override int GetHashCode() => ObjectId?.GetHashCode() ?? 0;
    }
}
