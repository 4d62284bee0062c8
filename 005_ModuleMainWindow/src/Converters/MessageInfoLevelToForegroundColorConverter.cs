/*
 * Maps a MessageInfoLevel to a foreground brush taken from the application resources.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using LanbeNo.Ui.Infrastructure;
using Welnolin;

namespace ModuleMainWindow.Converters
{
	[ValueConversion(typeof(MessageInfoLevel), typeof(Brush))]
	public sealed class MessageInfoLevelToForegroundColorConverter : IValueConverter
	{
		public static readonly MessageInfoLevelToForegroundColorConverter Default = new MessageInfoLevelToForegroundColorConverter();

		/// <summary>
		/// These three entries are read once, when the type is first initialised. A later
		/// replacement of the same dictionary keys does not reach this converter, and
		/// Application.Current must already exist by then.
		/// </summary>
		private static readonly Brush ErrorForegroundBrush       = (Brush)ConverterGlobals.ActiveDictionary[ "InfoMessageErrorForegroundBrush"       ];
		private static readonly Brush DebugForegroundBrush       = (Brush)ConverterGlobals.ActiveDictionary[ "InfoMessageDebugForegroundBrush"       ];
		private static readonly Brush InformationForegroundBrush = (Brush)ConverterGlobals.ActiveDictionary[ "InfoMessageInformationForegroundBrush" ];

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// A missing level is shown in the error colour.
			if( value == null )
				return ErrorForegroundBrush;

			try
			{
				switch( ( (MessageInfoLevel)value ) )
				{
					case MessageInfoLevel.Debug:       return DebugForegroundBrush;
					case MessageInfoLevel.Information: return InformationForegroundBrush;
					case MessageInfoLevel.Error:       return ErrorForegroundBrush;
					// Error and FatalError share one brush.
					case MessageInfoLevel.FatalError:  return ErrorForegroundBrush;
					// Levels outside the four listed fall back to the debug colour.
					default:                           return DebugForegroundBrush;
				}
			}
			catch( NullReferenceException e )
			{
				Platform.Current.GetLogWriter( "ui" ).Error( "Exception converting message info level to foreground color", e );
			}

			return ErrorForegroundBrush;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return null;
		}
	}
}
