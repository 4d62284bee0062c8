namespace LanbeNo.Ui.Infrastructure.Events
{
	using System;
	using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

	/// <summary>
	/// EventArgs for the <see cref="GlobalEvents.ContactLoadingStateChangedEvent" />
	/// </summary>
	[DebuggerStepThrough]
	public class NameLookupProviderContactsLoadedEventArgs : EventArgs
	{
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="contacts"></param>
		/// <param name="isCompleted"></param>
		public NameLookupProviderContactsLoadedEventArgs(IEnumerable<IContact> contacts, bool isCompleted = false)
		{
			// Loading can be reported in several batches, and only the event with IsCompleted set
			// marks the end.
			IsCompleted = isCompleted;
			Contacts = contacts;
			// The count is taken once here, which enumerates the sequence a first time. A null
			// sequence gives 0.
			NumberOfContactsLoaded = contacts != null
										 ? contacts.Count()
										 : 0;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// This is a snapshot taken at construction; later changes to a mutable source collection
		/// are not reflected in it.
		/// </summary>
		public int NumberOfContactsLoaded { get; }

		/// <summary>
		/// Flag indicating if the completed-state
		/// </summary>
		public bool IsCompleted { get; }

		/// <summary>
		/// flag indicating if we have contacts to process
		/// </summary>
		public bool HaveContacts { get { return Contacts?.Any() ?? false; } }

		/// <summary>
		/// the contacts being loaded
		/// </summary>
		public IEnumerable<IContact> Contacts { get; }

		#endregion
	}
}
