/*
 * Disposable service that gets user images asynchronously from a DataObjectReference, a
 * UserDataObject or an extension string, and raises UserDataLoaded and ImageDownloadStatusChanged,
 * each event with its own argument type.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IUserDataService : IDisposable
    {
        event EventHandler<UserDataEventArgs>      UserDataLoaded;
        event EventHandler<ImageDataEventArgs>     ImageDownloadStatusChanged;

        Task<BitmapImage> GetImageForUserDataObjectRefAsync(DataObjectReference dataObjectReference);

        Task<BitmapImage> GetImageForUserDataObjectAsync(UserDataObject userDataObject);

        Task<BitmapImage> GetImageForExtensionAsync(string extension);
    }
}
