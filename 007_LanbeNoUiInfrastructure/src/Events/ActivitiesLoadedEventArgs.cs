/*
 * Immutable payload reporting how many activities were loaded, optionally for one specific user;
 * both values are fixed at construction and never change afterwards.
 */
namespace LanbeNo.Ui.Infrastructure.Events {

	using System;
	using System.Diagnostics;

	/// <summary>
	/// arguments for the <see cref="GlobalEvents.ActivitiesLoaded" /> event
	/// </summary>
	public class ActivitiesLoadedEventArgs : EventArgs {
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="numberOfActivities"></param>
		/// <param name="targetUser"></param>
		[DebuggerStepThrough]
		public ActivitiesLoadedEventArgs(int numberOfActivities, IUser targetUser = null) {
			TargetUser = targetUser;
			NumberOfActivitiesLoaded = numberOfActivities;
		}

		#endregion

		#endregion

		#region Public Properties
		
		/// <summary>
		/// True only when a non-null user was passed; the constructor's default leaves it null,
		/// meaning the count is not tied to a user.
		/// </summary>
		public bool HaveTargetUser {
			get {
				return TargetUser != null;
			}
		}

		public IUser TargetUser { get; }

		public int NumberOfActivitiesLoaded { get; }

		#endregion
	}
}
