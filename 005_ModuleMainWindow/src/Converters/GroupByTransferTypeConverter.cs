/*
 * Turns a transfer view model into the localized group heading it belongs under. Null gives an
 * empty heading, and unrecognised types fall under Others.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using ModuleMainWindow.CallWindow2;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;

namespace ModuleMainWindow.Converters
{
	[ValueConversion( typeof(IEquatable<BaseViewModel>), typeof(string) )]
	public sealed class GroupByTransferTypeConverter : IValueConverter
	{
		public static readonly GroupByTransferTypeConverter Default = new GroupByTransferTypeConverter();

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if( value == null )
				return "";
			// The tests run in order, so an object matching more than one type takes the first
			// label it matches.
			if( value is BuddyTransferViewModel )       return Resources.TransferTypeBuddies;
			if( value is UserTransferViewModel )        return Resources.TransferTypeUsers;
			if( value is ContactTransferViewModel )     return Resources.TransferTypeContacts;
			if( value is DestinationTransferViewModel ) return Resources.TransferTypeNumber;
			if( value is GroupTransferBaseViewModel )   return Resources.TransferTypeGroups;

			return Resources.TransferTypeOthers;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Grouping labels cannot be turned back into view models, so reverse conversion is
			// refused.
			throw new NotSupportedException();
		}
	}
}
