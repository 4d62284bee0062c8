using System;
using System.ComponentModel;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Represents a single healthreport
    /// </summary>
    public interface IHealthReport : IEquatable<IHealthReport>
    {
        /// <summary>
        /// Declared directly rather than through INotifyPropertyChanged, so listeners can watch
        /// State changes on a report already held by a domain.
        /// </summary>
        event PropertyChangedEventHandler PropertyChanged;

        string ObjectId { get; set; }

        /// <summary>
        /// The current state of the item.
        /// </summary>
        HealthStatus State { get; set; }

        /// <summary>
        /// Gets the title of the item.
        /// </summary>
        string Title { get; }

        /// <summary>
        /// Gets the subtitle of the item.
        /// </summary>
        string Subtitle { get; }
    }
}
