using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

using Prism.Commands;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// The underlying view model for an activity editor interface
    /// </summary>
    public interface IActivityEditorViewModel : IViewModel, INotifyPropertyChanged, IEntity
    {
        //
		// Properties
		//


		/// <summary>
		/// Gets the command corresponding to a cancel action
		/// </summary>
		DelegateCommand CancelCommand { get; }

		/// <summary>
		/// Gets the command corresponding to a create activity action
		/// </summary>
		DelegateCommand CreateCommand { get; }

		/// <summary>
		/// Gets the title for the creation page
		/// </summary>
		string CreationTitle { get; }

		/// <summary>
		/// Gets or sets whether the destinations section is enabled
		/// </summary>
		bool DestinationEnabled { get; set; }

		/// <summary>
		/// Gets the available destinations for the activity items
		/// </summary>
		ObservableCollection<DivertDestinationItem> Destinations { get; }

		/// <summary>
		/// Gets or sets the specific destination for the activity items
		/// </summary>
		string DestinationSpecific { get; set; }

		/// <summary>
		/// Gets whether the specific destination subview is visible
		/// </summary>
		bool DestinationSpecificVisible { get; set; }

		/// <summary>
		/// Gets whether the destination items are visible
		/// </summary>
		bool DestinationVisible { get; set; }

		/// <summary>
		/// Gets whether the buisiness description is visible, when true the from an to visible attributes is presented in the returnActivity button
		/// </summary>
		bool DivertWithTitleVisible { get; set; }

		/// <summary>
		/// Gets or sets the from attribute of the activity item
		/// </summary>
		DateTime From { get; set; }

		/// <summary>
		/// Gets or sets the date portion of the from attribute of the activity
		/// </summary>
		DateTime FromDate { get; set; }

		/// <summary>
		/// Gets whether the from attribute datetime section is visible
		/// </summary>
		bool FromDateTimeVisible { get; set; }

		/// <summary>
		/// Gets weather the start Date Should be displayed
		/// </summary>
		bool FromDateVisible { get; set; }

		/// <summary>
		/// Gets or sets the time portion of the from attribute of the activity
		/// </summary>
		DateTime FromTime { get; set; }

		/// <summary>
		/// Gets weather the start Time Should be displayed
		/// </summary>
		bool FromTimeVisible { get; set; }

		/// <summary>
		/// Gets or sets weather the activity should be removed after the next day
		/// </summary>
		bool NextWorkDay { get; set; }

		/// <summary>
		/// Gets weather the feature to end the activity on the next working day should be displayed
		/// </summary>
		bool NextWorkDayVisible { get; set; }

		/// <summary>
		/// Gets or sets weather the system should be presented on entering the calls through the activity
		/// </summary>
		bool OpenPhone { get; set; }

		/// <summary>
		/// Gets whether the open phone checkbox should be displayed on the screen
		/// </summary>
		bool OpenPhoneVisible { get; set; }

		/// <summary>
		/// Gets the command corresponding to a return button action on the first view
		/// </summary>
		DelegateCommand ReturnButtonCommand { get; }

		/// <summary>
		/// Gets or sets the selected destination
		/// </summary>
		DivertDestinationItem SelectedDestination { get; set; }

		/// <summary>
		/// Gets the title of the activity
		/// </summary>
		string Title { get; }

		/// <summary>
		/// Gets or sets the to attribute of the activity item
		/// </summary>
		DateTime? To { get; set; }

		/// <summary>
		/// Gets or sets the date portion of the to attribute of the activity
		/// </summary>
		DateTime? ToDate { get; set; }

		/// <summary>
		/// Gets whether the to attribute datetime section is visible
		/// </summary>
		bool ToDateTimeVisible { get; set; }

		/// <summary>
		/// Gets weather the end Date Should be displayed
		/// </summary>
		bool ToDateVisible { get; set; }

		/// <summary>
		/// Gets or sets the time portion of the to attribute of the activity
		/// </summary>
		DateTime? ToTime { get; set; }

		/// <summary>
		/// Gets weather the end Time Should be displayed
		/// </summary>
		bool ToTimeVisible { get; set; }

		/// <summary>
		/// Gets weather the activity should not end automatically
		/// </summary>
		bool UntilFurtherNotice { get; set; }

		/// <summary>
		/// Gets weather the until futher notice edit should be visible
		/// </summary>
		bool UntilFurtherNoticeVisible { get; set; }

		/// <summary>
		/// Gets the message displayed at the top, explaining the type of activity currently created
		/// </summary>
		string ViewTitle { get; }

		/// <summary>
		/// Gets whether the return to base screen button is visible in the user interface
		/// </summary>
		bool ViewTitleReturnVisible { get; }

        /// <summary>
		/// Gets or sets the Subject for the activity entry to propagate
		/// </summary>
		string Subject{ get; set; }

		/// <summary>
		/// Gets an indication of whether the activity is to be sent to fixed devices
		/// </summary>
		bool ForFixedDevices { get; }

		/// <summary>
		/// Gets an indication of whether the activity is to be sent to mobile devices
		/// </summary>
		bool ForMobileDevices { get; }

		/// <summary>
		/// Indicates whether the user can change the subject field
		/// </summary>
		PropertyPermission SubjectPermissions { get; }
    }
}
