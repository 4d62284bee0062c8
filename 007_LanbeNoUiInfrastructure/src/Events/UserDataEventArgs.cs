using System;

namespace LanbeNo.Ui.Infrastructure.Events
{
	using System.Diagnostics;
	using System.Windows.Media.Imaging;

	/// <summary>
	/// <see cref="EventArgs" /> for the event <see cref="GlobalEvents.UserDataChangedEvent" />.
	/// </summary>
	[DebuggerStepThrough]
	public class UserDataEventArgs : EventArgs
	{
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="extension"></param>
		/// <param name="userObjectId"></param>
		/// <param name="email"></param>
		/// <param name="profilePictureUri"></param>
		/// <param name="downloadStatus"></param>
		/// <param name="image"></param>
		public UserDataEventArgs(string extension, string userObjectId, string email, Uri profilePictureUri,
								 ImageDownloadStatus downloadStatus, BitmapImage image = null)
		{
			// All values are stored as given; none is checked for null.
			Extension = extension;
			UserObjectId = userObjectId;
			Email = email;
			ProfilePictureUri = profilePictureUri;
			DownloadStatus = downloadStatus;
			// The image is null by default, for example while a download is still pending.
			Image = image;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// May be null when the user has no picture.
		/// </summary>
		public Uri ProfilePictureUri { get; }

		/// <summary>
		/// This is the user's extension.
		/// </summary>
		public string Extension { get; }

		/// <summary>
		/// Information coming from which the update was executed.
		/// </summary>
		public string UserObjectId { get;}

		/// <summary>
		/// User e-mail adress data
		/// </summary>
		public string Email { get;}


		/// <summary>
		/// Shows whether Image can be used.
		/// </summary>
		public ImageDownloadStatus DownloadStatus { get;}

		/// <summary>
		/// <see cref="BitmapImage" />
		/// </summary>
		public BitmapImage Image { get;}

		#endregion
	}
}
