using System.Collections.Generic;
using System.ComponentModel;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Application specific instance of WebsearchService that provides search
    /// targets and within that the addresses for the respective web service.
    /// To swap services or to enable/disable the feature simply implement, either as a webservice
    /// or a local service.
    /// </summary>
    public interface IExternalWebServiceProvider : INotifyPropertyChanged
    {
        void Reload();

        /// <summary>
        /// Returns a collection of services that can be selected from
        /// </summary>
        IEnumerable<IExternalWebService> Services { get; }

        /// <summary>
        /// Sets the web service to be used for search.
        /// </summary>
        /// <param name="service">Must be one of the services returned by Services.</param>
        /// <param name="persistChange">Should the change be persisted?</param>
        void SetServiceToUse(IExternalWebService service, bool persistChange);

        /// <summary>
        /// GetServiceToUse is a method separate from the ActiveService property.
        /// </summary>
        IExternalWebService GetServiceToUse();

        /// <summary>
        /// The currently selected web service
        /// </summary>
        IExternalWebService ActiveService { get; }
        bool IsEnabled { get; }
    }
}
