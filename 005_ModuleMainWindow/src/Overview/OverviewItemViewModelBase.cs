using System.Collections.ObjectModel;
using System.Windows;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Overview
{
    /// <summary>
    /// Base of the overview and health rows: a glyph, a title with subtitle and a tooltip.
    /// </summary>
    public abstract class OverviewItemViewModelBase : BaseViewModel
    {
        /// <summary>
        /// Title, Subtitle and Glyph start empty rather than null; ToolTip starts null, which
        /// HaveToolTip treats like empty.
        /// </summary>
        private string _title = "";
        private string _subtitle = "";
        private string _glyph = "";
        private string _toolTip;

        public virtual string Title
        {
            get => _title;
            set => Set(ref _title, value);
        }

        public virtual string Subtitle
        {
            get => _subtitle;
            set => Set(ref _subtitle, value);
        }

        public string Glyph
        {
            get => _glyph;
            set => Set(ref _glyph, value);
        }

        public string ToolTip
        {
            get => _toolTip;
            set
            {
                // HaveToolTip is derived from _toolTip, so it is re-raised only when the tooltip
                // value actually changes.
                if (Set(ref _toolTip, value))
                    OnPropertyChanged(nameof(HaveToolTip));
            }
        }

        public override bool HaveToolTip => !string.IsNullOrEmpty(_toolTip);

        protected void SetIsVisible(bool isVisible) => IsVisible = isVisible;

        /// <summary>
        /// Visibility is derived from IsVisible and has no setter; Collapsed takes the row out of
        /// the layout.
        /// </summary>
        public Visibility Visibility => IsVisible ? Visibility.Visible : Visibility.Collapsed;

        public override bool IsVisible
        {
            get => base.IsVisible;
            set
            {
                // Every IsVisible write, SetIsVisible included, also raises Visibility so bindings
                // to either property stay in step.
                base.IsVisible = value;
                OnPropertyChanged(nameof(Visibility));
            }
        }
    }

    /// <summary>
    /// An overview row holding a list of child rows.
    /// </summary>
    public abstract class OverviewItemsViewModel : OverviewItemViewModelBase
    {
        public ObservableCollection<OverviewItemViewModelBase> Items { get; } = new ObservableCollection<OverviewItemViewModelBase>();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Children are disposed before the list is emptied; the row owns its child rows.
                foreach (var item in Items)
                    item.Dispose();
                Items.Clear();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A plain text row.
    /// </summary>
    public class OverviewTextItemViewModel : OverviewItemViewModelBase
    {
    }
}
