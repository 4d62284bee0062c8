/*
 * A searchable, bindable and disposable entity with a title and an optional picture.
 */
using System;
using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IContentItem : IContentSearch, IEntity, INotifyPropertyChanged, IDisposable
    {
        string Title { get; }
        BitmapImage Picture { get; }
        bool HavePicture { get; }
    }
}
