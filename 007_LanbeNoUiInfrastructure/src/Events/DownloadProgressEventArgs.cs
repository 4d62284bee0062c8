/*
 * Immutable download-progress payload: a progress value and the retry attempt it belongs to.
 */
using System;

namespace LanbeNo.Ui.Infrastructure.Events
{
	using System.Diagnostics;

	[DebuggerStepThrough]
	public class DownloadProgressEventArgs : EventArgs
	{
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// retryAttempt defaults to 0 when the caller omits it.
		/// </summary>
		public DownloadProgressEventArgs(double progress, int retryAttempt = 0)
		{
			Progress = progress;
			RetryAttempt = retryAttempt;
		}

		#endregion

		#endregion

		#region Public Properties

		public double Progress { get;}

		public int RetryAttempt { get; }

		#endregion
	}
}
