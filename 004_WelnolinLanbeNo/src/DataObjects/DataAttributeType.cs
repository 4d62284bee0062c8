using System;

namespace Welnolin.LanbeNo.DataObjects
{
	/// <summary>
	/// Defines the type and format of the attribute value.
	/// </summary>
	public enum DataAttributeType
	{
		/// <summary>
		/// Order defines the numeric values, so append new types at the end only.
		/// </summary>
		Unknown,
		Boolean,
		DataObjectReference,
		Date,
		DateTimeUtc,
		Enum,
		Function,
		Int32,
		LocalizedString,
		MailAddress,
		PhoneNumber,
		String,
		Time,					// Local time, e.g. 08:00, 15:30
		TimeSpan,
		Uri,
		WeekDay,
		Image
	}
}
