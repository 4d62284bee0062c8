/*
 * Immutable payload pairing a DownloadStatus with the retry attempt number, both fixed at
 * construction.
 */
using System;

namespace LanbeNo.Ui.Infrastructure.Events
{
	using System.Diagnostics;

	[DebuggerStepThrough]
	public class DownloadStatusEventArgs : EventArgs {
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Omitting retryAttempt yields 0, which subscribers cannot tell apart from an explicit 0.
		/// </summary>
		public DownloadStatusEventArgs(DownloadStatus downloadStatus, int retryAttempt = 0) {
			DownloadStatus = downloadStatus;
			RetryAttempt = retryAttempt;
		}

		#endregion

		#endregion

		#region Public Properties

		public DownloadStatus DownloadStatus { get;}

		public int RetryAttempt { get; }

		#endregion
	}
}
