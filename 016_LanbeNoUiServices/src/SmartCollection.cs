using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// An observable collection filled from a sequence.
    /// </summary>
    public class SmartCollection<T> : ObservableCollection<T>
    {
        public SmartCollection(IEnumerable<T> items) : base(items ?? new T[0])
        {
        }
    }
}
