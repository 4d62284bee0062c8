using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LanbeNo.Ui.Infrastructure
{
	/// <summary>
	/// Describes underlying service foundation for class <see cref="ICallHistoryService"/>.
	/// </summary>
	public interface ICallHistoryService : ILanbeNoService
	{
		/// <summary>
		/// Raised when the call history has been loaded from the phone system.
		/// </summary>
		event EventHandler HistoryLoaded;

		/// <summary>
		/// Enumerates a snapshot list of all of the historyi items from the phone system.
		/// </summary>
		IReadOnlyList<ICallHistory> History { get; }

		/// <summary>
		/// Loads a list of call history items by contacting the server.
		/// </summary>
		/// <returns>True or false depending on the success of the query.</returns>
		Task<bool> LoadCallHistoryAsync();
	}
}
