/*
 * Picks a black or white foreground brush for a context menu row. The choice depends on whether
 * the bound value is a content item, a message status or a history row. For content items, the
 * brush follows the item's content type and, where relevant, its activity status, voicemail status
 * or missed flag.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Welnolin.LanbeNo.DataObjects.Classes;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Converters
{
	public sealed class ContentItemToForegroundBrushConverter : IValueConverter
	{
		public static readonly ContentItemToForegroundBrushConverter Default = new ContentItemToForegroundBrushConverter();

		/// <summary>
		/// The framework's shared brushes are cached once, so each call returns the same instances.
		/// </summary>
		private static readonly Brush Black = Brushes.Black;
		private static readonly Brush White = Brushes.White;

		private static Brush VoiceMailContextMenuStatusColor( MessageStatus status )
		{
			// Only a new message gets white text, as a missed history row does; every other
			// status, including Unknown, gets black.
			return status == MessageStatus.New ? White : Black;
		}

		private static Brush ActivityContextMenuColor( object value )
		{
			// A value that is not an IActivity is treated as Passed and gets black.
			var status = ActivityStatus.Passed;
			if( value is IActivity activity )
				status = activity.ActivityStatus;

			// All five listed statuses are black; only a status outside them gets white.
			switch( status )
			{
				case ActivityStatus.Passed:
				case ActivityStatus.NotAvailable:
				case ActivityStatus.Ready:
				case ActivityStatus.FutureReadOnly:
				case ActivityStatus.Waiting:
					return Black;

				default:
					return White;
			}
		}

		private static Brush HistoryContextMenuColor( object value )
		{
			return ((HistoryViewModel) value).Missed ? White : Black;
		}

		public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
		{
			// The checks run in order. An IContentItem is always routed by its ContentType, even
			// if it is also a HistoryViewModel. Any value matching no check gets black.
			if( value is IContentItem iContentItem )
				return ConvertContentItemToForegroundColorBrush( iContentItem );

			if( value is MessageStatus status )
				return VoiceMailContextMenuStatusColor( status );

			if( value is HistoryViewModel )
				return HistoryContextMenuColor( value );

			return Black;
		}

		private Brush ConvertContentItemToForegroundColorBrush( IContentItem ci )
		{
			switch( ci.ContentType )
			{
				case ContentItemType.Activity: return ActivityContextMenuColor( ci );
				case ContentItemType.Attachment: return Black;
				case ContentItemType.LiveRecording:
				// Both content types use the voicemail status rule. An item that is not an
				// IVoicemail counts as Unknown and gets black.
				case ContentItemType.VoiceMail: return VoiceMailContextMenuStatusColor( ( ci as IVoicemail )?.Status ?? MessageStatus.Unknown );
				case ContentItemType.History: return HistoryContextMenuColor( ci );
				case ContentItemType.ActivityButton:
				case ContentItemType.Alert:
				case ContentItemType.Appointment:
				case ContentItemType.Call:
				case ContentItemType.Presence:
				case ContentItemType.CustomUI:
					return White;
				default: return Black;
			} 
		}

		public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
		{
			return null;
		}
	}
}
