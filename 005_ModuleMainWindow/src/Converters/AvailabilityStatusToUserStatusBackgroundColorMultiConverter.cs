/*
 * Picks a background-style brush from the application resources for a content button, using
 * whichever ContentItemType, ActivityStatus, IActivity or IActivityButton values appear in the
 * bound inputs. The converter parameter names the brush slot, such as Background. That slot is
 * combined with a type prefix and, for activities, a status suffix to form the resource key.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Converters
{
	public sealed class AvailabilityStatusToUserStatusBackgroundColorMultiConverter : IMultiValueConverter
	{
		public static AvailabilityStatusToUserStatusBackgroundColorMultiConverter Default { get; } = new AvailabilityStatusToUserStatusBackgroundColorMultiConverter();

		public object Convert( object[] values, Type targetType, object parameter, CultureInfo culture )
		{
			// A null, empty or whitespace parameter falls back to "Background", so every key has a
			// slot name.
			var target = (string)parameter;
			if( string.IsNullOrWhiteSpace( target ) )
				target = "Background";

			// These defaults apply when no input supplies a type or status, so a binding with no
			// recognised values gets the ActivityTemplate brush.
			ContentItemType  type           = ContentItemType.ActivityTemplate; 
			var              activityStatus = ActivityStatus.Passed;
			// Values are scanned in order and a later match overwrites an earlier one. Null and
			// unrecognised values are skipped.
			foreach( var value in values )
			{
				if( value == null ) continue;

				// Exact type matches for the enums; activities and activity buttons are matched
				// by the interfaces they implement.
				var t = value.GetType();
				if     ( t == typeof(ContentItemType)  ) type           = (ContentItemType)value;
				else if( t == typeof(ActivityStatus)   ) activityStatus = (ActivityStatus)value;
				else if( value is IActivity            ) activityStatus = ((IActivity)value).ActivityStatus;
				else if( value is IActivityButton      ) type           = ContentItemType.ActivityButton;
			}

			// Only Activity, ActivityButton and ActivityTemplate have their own brushes. Every
			// other content type uses the ContentButtonDefault key.
			switch( type.ToString() )
			{
				case "Activity":       return ActivityAvailabilityStatusToColor( activityStatus, target );
				case "ActivityButton": return ActivityButtonColor( target );
				case "ActivityTemplate":   return ActivityTemplateColor( target );

				default: return DefaultAvailabilityStatusToColor( target );
			}
		}

		private Brush ActivityButtonColor( string target )
		{
			return (Brush)ConverterGlobals.ActiveDictionary[ $"ActivityButton{target}Brush" ];
		}

		private Brush ActivityTemplateColor( string target )
		{
			return (Brush)ConverterGlobals.ActiveDictionary[ $"ActivityTemplate{target}Brush" ];
		}

		private Brush ActivityAvailabilityStatusToColor( ActivityStatus status, string target )
		{
			var d = ConverterGlobals.ActiveDictionary;

			// Activities use one brush for normal, click and hover states, so these suffixes are
			// removed. For example, "BackgroundMouseOver" with status Ready becomes the key
			// "ActivityBackgroundActiveBrush".
			if( target.EndsWith( "Click", StringComparison.InvariantCultureIgnoreCase ) )
				target = target.Replace( "Click", "" );

			if( target.EndsWith( "MouseOver", StringComparison.InvariantCultureIgnoreCase ) )
				target = target.Replace( "MouseOver", "" );

			switch( status )
			{
				case ActivityStatus.Passed:     return (Brush) d[ $"Activity{target}PassedBrush"         ];
				case ActivityStatus.Ready:            return (Brush) d[ $"Activity{target}ActiveBrush"         ];
				case ActivityStatus.NotAvailable:     return (Brush) d[ $"Activity{target}ActiveReadOnlyBrush" ];
				case ActivityStatus.Waiting:          return (Brush) d[ $"Activity{target}FutureBrush"         ];
				case ActivityStatus.FutureReadOnly:   return (Brush) d[ $"Activity{target}FutureReadOnlyBrush" ];
				// Statuses not listed above share the Passed brush.
				default:                              return (Brush) d[ $"Activity{target}PassedBrush"         ];
			}
		}

		private Brush DefaultAvailabilityStatusToColor( string target )
		{
			return (Brush) ConverterGlobals.ActiveDictionary[ $"ContentButtonDefault{target}Brush" ];
		}

		public object[] ConvertBack( object value, Type[] targetTypes, object parameter, CultureInfo culture )
		{
			return null;
		}
	}
}
