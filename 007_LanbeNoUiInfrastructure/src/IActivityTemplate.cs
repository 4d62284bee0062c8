using System;
using System.Threading.Tasks;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Classification interface for activity templates on which buttons and activities are based
    /// </summary>
    public interface IActivityTemplate : IContentItem, IContentSearch
    {
        // Properties

        /// <summary>
        /// Gets the abolute phone system actuation code of the activity button
        /// </summary>
        /// <example>the absolute phone system actuation code for the activity template Eight OClock, would be 50228 and not simply 228</example>
        int PabxCode { get; }

        /// <summary>
        /// Gets the display name of the activity
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Allow to send phone activation when entering the user's world
        /// </summary>
        bool AllowOpenPhone { get; }
        
        /// <summary>
        /// Allow the definition of a until further notice period only on user world change
        /// </summary>
        bool AllowUntilFurtherNotice { get; }
        
        /// <summary>
        /// Gets the property indicating if the activity can end the next day on user world exit
        /// </summary>
        bool AllowNextWorkDay { get; }
        
        /// <summary>
        /// Allow the definition of a origin on user world change
        /// </summary>
        bool AllowFromDate { get; }
        
        /// <summary>
        /// Allow the definition of a start time on user world change
        /// </summary>
        bool AllowFromTime { get; }
        
        /// <summary>
        /// Allow the definition of a destination date on user world change
        /// </summary>
        bool AllowToDate { get; }
        
        /// <summary>
        /// Allow the definition of a destination Time on user world change
        /// </summary>
        bool AllowToTime { get; }
        
        /// <summary>
        /// Either Selectable or card readerb managed destination
        /// </summary>
        bool AllowDestinationOverride { get; }

        /// <summary>
        /// Gets the default value for nextWorkDay activity object attribute
        /// </summary>
        bool DefaultNextWorkDay { get; }
        
        /// <summary>
        /// Gets the default value for untilFurtherNotice activity object attribute
        /// </summary>
        bool DefaultUntilFurtherNotice { get; }
        
        /// <summary>
        /// Gets the default value for openPhone activity object attribute
        /// </summary>
        bool DefaultOpenPhone { get; }

        /// <summary>
        /// If defined a default relative time for the event
        /// </summary>
        TimeSpan DefaultRelativeTime { get;}
        
        /// <summary>
        /// Profile of calling operations based on calling through a provider
        /// </summary>
        ICallProfile CallProfile { get; }

        /// <summary>
        /// True if setting deviceclasses is allowed
        /// </summary>
        bool AllowSetDeviceClasses { get; }

        /// <summary>
        /// True for the activity only mobile devices should be used
        /// </summary>
        bool DefaultForMobileDevices { get; }

        /// <summary>
        /// True for the activity only fixed devices should be used
        /// </summary>
        bool DefaultForFixedDevices { get; }

        /// <summary>
        /// Description of the returntime of an activity after the activity is created with this template
        /// </summary>
        string DefaultReturnTimeDescription { get; }

        // Methods
        
        /// <summary>
        /// Create a default activity based on the attributes given
        /// </summary>
        Task<bool> CreateDefaultActivity();
    }
}
