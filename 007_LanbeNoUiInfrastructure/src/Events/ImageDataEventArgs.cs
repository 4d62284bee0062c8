using System;

namespace LanbeNo.Ui.Infrastructure.Events
{
	using System.Diagnostics;
	using System.Windows.Media.Imaging;

	/// <summary>
	/// <see cref="EventArgs" /> for the event <see cref="GlobalEvents.ImageDataChangedEvent" />.
	/// </summary>
	[DebuggerStepThrough]
	public class ImageDataEventArgs:EventArgs
	{
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="image"></param>
		/// <param name="status"></param>
		/// <param name="userObjectId"></param>
		/// <param name="extension"></param>
		public ImageDataEventArgs(BitmapImage image, ImageDownloadStatus status, string userObjectId = "", string extension="")
		{
			// The extension and the user id default to empty strings, so an image is not always
			// tied to a user.
			Extension = extension;
			UserObjectId = userObjectId;
			Image = image;
			// The image may be null, for example when the status reports a failed download.
			DownloadStatus = status;
		}
		
		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// Subscribers should check this before using Image.
		/// </summary>
		public ImageDownloadStatus DownloadStatus { get; }

		public BitmapImage Image { get;}

		public string UserObjectId { get; }

		public string Extension { get; }

		#endregion
	}
}
