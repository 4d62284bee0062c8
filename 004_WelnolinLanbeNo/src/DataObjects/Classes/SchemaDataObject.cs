/*
 * Schedule schema data object: an active flag, open and close times, the days of the week it
 * applies to, a redirect number and references to a call profile and an activity template. Days
 * are stored as an Enum-typed string array of three-letter codes, converted both ways by the two
 * ConvertDayOfWeek overloads.
 */
using System;
using System.Collections.Generic;

namespace Welnolin.LanbeNo.DataObjects.Classes
{
	public sealed class SchemaDataObject : DataObject
	{
		public const string NAME = "schema";

		public bool Active
		{
			get { return this.GetBooleanSafe( "active" ); }
			set { this.SetBoolean( "active", value ); }
		}

		public DataObjectReference ActivityTemplate
		{
			get { return this.GetDataObjectReferenceSafe( "activityTemplate" ); }
			// Assigning null removes the attribute outright, whereas CallProfile passes null
			// straight to SetDataObjectReference.
			set
			{
				if( value == null )
					RemoveAttribute( "activityTemplate" );
				else
					this.SetDataObjectReference( "activityTemplate", value, false );
			}
		}

		public DataObjectReference CallProfile
		{
			get { return this.GetDataObjectReferenceSafe( "callProfile" ); }
			set { this.SetDataObjectReference( "callProfile", value, true ); }
		}

		public TimeSpan CloseTime
		{
			get { return this.GetTimeSpanSafe( "close" ); }
			set { this.SetTimeSpan( "close", value ); }
		}

		/// <summary>
		/// Day codes written into "daysOfWeek"; a value outside the seven DayOfWeek members becomes
		/// "unknown", which the string overload maps back to -1 and the getter then drops.
		/// </summary>
		static string ConvertDayOfWeek( DayOfWeek dow )
		{
			switch( dow )
			{
				case DayOfWeek.Monday: return "mon";
				case DayOfWeek.Tuesday: return "tue";
				case DayOfWeek.Wednesday: return "wed";
				case DayOfWeek.Thursday: return "thu";
				case DayOfWeek.Friday: return "fri";
				case DayOfWeek.Saturday: return "sat";
				case DayOfWeek.Sunday: return "sun";
				default: return "unknown"; 
			}
		}

		/// <summary>
		/// Matching is case-insensitive through ToLower; null or any unknown code yields
		/// (DayOfWeek)(-1), a value outside the enum that marks "no day".
		/// </summary>
		static DayOfWeek ConvertDayOfWeek( string s )
		{
			switch( s == null ? null : s.ToLower() )
			{
				case "mon": return DayOfWeek.Monday;
				case "tue": return DayOfWeek.Tuesday;
				case "wed": return DayOfWeek.Wednesday;
				case "thu": return DayOfWeek.Thursday;
				case "fri": return DayOfWeek.Friday;
				case "sat": return DayOfWeek.Saturday;
				case "sun": return DayOfWeek.Sunday;
				default: return (DayOfWeek)( -1 );
			}
		}

		public IReadOnlyList<DayOfWeek> DaysOfWeek
		{
			get
			{
				var attr = GetAttribute( "daysOfWeek" );
				var res = new List<DayOfWeek>();

				for( int i = 0, ii = attr.Count; i < ii; ++i )
				{
					var dow = ConvertDayOfWeek( attr[i] );

					// Drops the -1 marker, so stored ["MON", "xyz", "fri"] reads back as [Monday,
					// Friday].
					if( dow >= 0 )
						res.Add( dow );
				}

				return res;
			}
			set
			{
				var lst = new List<string>();
					
				// A null list writes an empty array rather than removing the attribute.
				if( value != null )
					for( int i = 0, ii = value.Count; i < ii; ++i )
						lst.Add( ConvertDayOfWeek( value[i] ) );

				SetAttributeString( "daysOfWeek", lst.ToArray(), DataAttributeType.Enum );
			}
		}

		public bool Inherited => this.GetBooleanSafe( "inherited" );

		public TimeSpan OpenTime
		{
			get { return this.GetTimeSpanSafe( "open" ); }
			set { this.SetTimeSpan( "open", value ); }
		}

		public string RedirectNumber
		{
			get { return GetStringSafe( "redirectNumber" ); }
			set { this.SetString( "redirectNumber", value ); }
		}

		internal SchemaDataObject( WPContext cx, DataObjectContext _cx ) : base( cx, _cx, NAME ) { }
		internal SchemaDataObject( WPContext cx, DataObjectContext _cx, string id, IReadOnlyList<DataAttribute> attributes ) : base( cx, _cx, NAME, id, attributes ) { }
	}
}
