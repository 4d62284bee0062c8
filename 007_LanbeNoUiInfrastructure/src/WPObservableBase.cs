using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Change notification for plain observable objects that are neither view models nor server
    /// items.
    /// </summary>
    public abstract class WPObservableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// propertyName defaults to the name of the calling member.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises nothing when the values are equal by the default comparer, so
        /// callers can skip dependent work.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
