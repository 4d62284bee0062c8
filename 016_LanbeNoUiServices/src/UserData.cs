using System;
using System.Windows.Media.Imaging;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// What the user data service keeps for one user: the ids, the mail address and the profile
    /// picture with its download state.
    /// </summary>
    public sealed class UserData : IUserData
    {
        public Uri ProfilePictureUri { get; set; }

        public string Extension { get; set; }

        public bool HaveExtension => !string.IsNullOrWhiteSpace(Extension);

        public string UserObjectId { get; set; }

        public bool HaveUserObjectId => !string.IsNullOrWhiteSpace(UserObjectId);

        public string Email { get; set; }

        public ImageDownloadStatus DownloadStatus { get; set; }

        public BitmapImage Image { get; set; }

        public IDeviceClass FixedDevices { get; set; }

        public IDeviceClass MobileDevices { get; set; }
    }
}
