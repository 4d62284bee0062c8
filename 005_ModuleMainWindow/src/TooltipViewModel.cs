using System.Collections.Generic;
using System.Collections.ObjectModel;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// The rows of an item's tooltip; the tooltip shows only while Enabled and not empty.
    /// </summary>
    public class TooltipViewModel : BaseViewModel
    {
        private bool _enabled;

        public ObservableCollection<TooltipItemViewModel> Items { get; } = new ObservableCollection<TooltipItemViewModel>();

        public bool Enabled
        {
            get => _enabled && Items.Count > 0;
            set => Set(ref _enabled, value);
        }

        public void Clear()
        {
            Items.Clear();
            OnPropertyChanged(nameof(Enabled));
        }

        public void Add(TooltipItemViewModel item)
        {
            Items.Add(item);
            OnPropertyChanged(nameof(Enabled));
        }

        /// <summary>
        /// Adds the rows in order, after removing the current ones when clear is set.
        /// </summary>
        public void AddRange(IEnumerable<TooltipItemViewModel> items, bool clear)
        {
            if (clear)
                Items.Clear();
            foreach (var item in items)
                Items.Add(item);
            OnPropertyChanged(nameof(Enabled));
        }
    }

    public abstract class TooltipItemViewModel : BaseViewModel
    {
        private string _value;

        public string Value
        {
            get => _value;
            set => Set(ref _value, value);
        }
    }

    /// <summary>
    /// A tooltip row of plain text.
    /// </summary>
    public class TooltipItemTextViewModel : TooltipItemViewModel
    {
    }

    /// <summary>
    /// A tooltip row "Key: Value".
    /// </summary>
    public class TooltipItemKeyValueViewModel : TooltipItemViewModel
    {
        public TooltipItemKeyValueViewModel(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }
}
