/*
 * Per-user data: profile picture URI, extension, user object id and email, Have flags for
 * extension and object id, an image with its ImageDownloadStatus, and fixed and mobile device
 * classes.
 */
using System;
using System.Windows.Media.Imaging;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IUserData
    {

        Uri ProfilePictureUri { get; set; }

        string Extension { get; set; }

        bool HaveExtension { get; }

        string UserObjectId { get; set; }

        bool HaveUserObjectId { get; }

        string Email { get; set; }

        ImageDownloadStatus DownloadStatus { get; set; }

        BitmapImage Image { get; set; }

        IDeviceClass FixedDevices { get; set; }

        IDeviceClass MobileDevices { get; set; }

    }
}
