using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LanbeNo.Ui.Infrastructure
{
	/// <summary>
	/// Describes activity button specfic service functionality.
	/// </summary>
	public interface IActivityButtonService : ILanbeNoService
    {
        /// <summary>
        /// Raised when all buttons have been rendered
        /// </summary>
        event EventHandler ButtonsLoaded;

        /// <summary>
        /// Enumerates a snapshot list of all of the activity buttons from the phone system.
        /// </summary>
        IEnumerable<IActivityButton> Buttons { get; }

        /// <summary>
        /// Loads a list of buttons by contacting the server.
        /// </summary>
        /// <returns>True or false depending on the success of the query.</returns>
        Task<bool> LoadButtonsAsync();

        /// <summary>
        /// Creates a new activity button with the settings indicated.
        /// </summary>
        /// <param name="callProfile">profile based on the called resource</param>
        /// <returns>The result of the operation</returns>
        Task<ILanbeNoAsyncResult> CreateActivityButtonAsync(
            string displayName,
            IActivityTemplate activityTemplate,
            ReturnTimeType returnTimeType, bool openPhone,
            int addMinutes,
            TimeSpan toDateTime,
            string redirectNumber,
            string subject, bool forFixedDevices, bool forMobileDevices,
            ICallProfile callProfile);

        /// <summary>
        /// Deletes the given button from the user's defintions
        /// </summary>
        /// <returns>TRUE is the operation succedde, FALSE if not</returns>
        Task<bool> DeleteAsync(IActivityButton button);
    }
}
