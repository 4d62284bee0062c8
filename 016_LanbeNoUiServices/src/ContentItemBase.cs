using System.Windows.Media.Imaging;
using LanbeNo.Ui.Infrastructure;
using Welnolin;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// Base of the items shown in the content views: a log writer, a title, an optional picture
    /// and the click hooks the views call.
    /// </summary>
    public abstract class ContentItemBase : LanbeNoDataObject, IContentItem
    {
        protected readonly LogWriter p_log;

        protected BitmapImage _picture;

        protected ContentItemBase(LogWriter log)
        {
            p_log = log ?? Platform.NullLogWriter;
            SetLogger(p_log);
        }

        public abstract ContentItemType ContentType { get; }

        public BitmapImage Picture
        {
            get => _picture;
            set
            {
                if (Set(ref _picture, value))
                    OnPropertyChanged(nameof(HavePicture));
            }
        }

        public bool HavePicture => _picture != null;

        public virtual void OnClick()
        {
        }

        public virtual void OnDoubleClick()
        {
        }

        /// <summary>
        /// Tells the views to read the item again.
        /// </summary>
        protected virtual void Refresh()
        {
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Picture));
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
                ClearEventHandlers();
        }
    }
}
