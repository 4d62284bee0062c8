using Welnolin.LanbeNo.DataObjects;
using System;
using System.Threading.Tasks;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Resolves phone numbers to names and calls back the subscribers whenever the result for a
    /// number changes.
    /// </summary>
    public interface INameResolutionService : IDisposable
    {
        /// <summary>
        /// By default only an exact phone number match counts as resolved.
        /// </summary>
        void Subscribe(string phoneNumber, NameResolvedDelegate dataChangedCallback, bool requireExactPhoneNumberMatch = true);

        /// <summary>
        /// The data object reference ties the subscription to a known object as well as the phone
        /// number.
        /// </summary>
        void Subscribe(string phoneNumber, DataObjectReference dataObjectReference, NameResolvedDelegate dataChangedCallback, bool requireExactPhoneNumberMatch = true);

        /// <summary>
        /// USE THIS WITH CARE!!! <br/>
        /// Resolves a name through the resovle name method and displays the result in a TaskDialog.
        /// THE SUBSCRIPTION IS THEN DROPPED AFTERWARDS!
        /// </summary>
        /// <param name="phonenumber"></param>
        /// <param name="requireExactPhoneNumberMatch"></param>
        /// <returns>The first result for the number or false when nothing was found. Subscription is cleared.</returns>
        Task<ILanbeNoNameResolutionItem> ResolvePhonenumber(string phonenumber, bool requireExactPhoneNumberMatch = true);

        /// <summary>
        /// Drops every subscription, after which no further callbacks are made.
        /// </summary>
        void ClearSubscriptions();
    }
}
