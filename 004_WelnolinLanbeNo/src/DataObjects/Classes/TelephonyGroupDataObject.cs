/*
 * Telephony group endpoint: its flags, group-mode references and contact data map onto stored
 * attributes. Members are packed as semicolon-separated strings and unpacked into
 * TelephonyGroupDataObjectMember values. The group status is XML text parsed into
 * TelephonyGroupDataObjectStatus and cached in two fields until that text changes. Group actions
 * (revert to schedule, set mode, set member state) run through function-typed attributes, whose
 * presence the Can… members check first.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.Xml;
using Welnolin.LanbeNo.Presence;
using Welnolin.LanbeNo.Telephony;

namespace Welnolin.LanbeNo.DataObjects.Classes
{
	/// <summary>
	/// One group member as unpacked from a "members" entry; the fields are fixed at construction.
	/// </summary>
	public struct TelephonyGroupDataObjectMember
	{
		public readonly string Address;
		public readonly bool IsEnabled;
		public readonly DataObjectReference Member;
		public readonly int MemberPriority;
		public readonly string ObjectId;
		public readonly int RouteExpires;
		public readonly int UserId;
		public readonly bool IsAvailable;

		internal TelephonyGroupDataObjectMember( string address, bool enabled, DataObjectReference member, int memberPriority, string objectId, int routeExpires, int userId, bool isAvailable )
		{
			Address = address;
			IsEnabled = enabled;
			Member = member;
			MemberPriority = memberPriority;
			ObjectId = objectId;
			RouteExpires = routeExpires;
			UserId = userId;
			IsAvailable = isAvailable;
		}
	}

	/// <summary>
	/// Parsed group status; fields are left at their defaults when an XML element is absent or does
	/// not parse.
	/// </summary>
	public struct TelephonyGroupDataObjectStatus
	{
		public PresenceStatus Availability;
		public GroupModeSource Source;
		public GroupRingMode RingMode;
		public string Title;
		public string Description;
		public DateTimeOffset? From;
		public DateTimeOffset? To;

		internal TelephonyGroupDataObjectStatus( PresenceStatus status, GroupRingMode ringMode, GroupModeSource source, string title, string description, DateTimeOffset? from, DateTimeOffset? to )
		{
			Availability = status;
			RingMode = ringMode;
			Source = source;
			Title = title;
			Description = description;
			From = from;
			To = to;
		}

		public bool HaveTitle { get { return !string.IsNullOrEmpty( Title ); } }
	}

	/// <summary>
	/// Group endpoint that shares Extension and ProfilePictureUri with EndpointDataObject while
	/// passing its own class name to that base.
	/// </summary>
	public sealed class TelephonyGroupDataObject : EndpointDataObject
	{
		public const string NAME = "telephony-group";

		public bool Active { get { return this.GetBooleanSafe( "active" ); } }
		public DataObjectReference ActiveGroupMode { get { return this.GetDataObjectReferenceSafe( "activeGroupMode" ); } }

		public string AddressSuffix
		{
			get { return GetStringSafe( "suffix" ); }
			set { SetAttributeString( "suffix", value, DataAttributeType.String );	}
		}

		public bool CallThrough
		{
			// The "flags" attribute is a bit mask: 0x0001 CallThrough, 0x0010
			// OverflowNoLoggedOnAgents, 0x0020 ImplicitCallProfile, 0x0040 IsPriorityGroup; each
			// setter changes only its own bit.
			get { return GetFlag( "flags", 0x0001 ); }
			set { SetFlag( "flags", 0x0001, value ); }
		}

		/// <summary>
		/// These checks look for the function-typed attributes that RevertToScheduleAsync,
		/// SetModeAsync and SetMemberStateAsync invoke.
		/// </summary>
		public bool CanRevertToSchedule { get { return HasAttribute( "fnRevertToSchedule", DataAttributeType.Function ); } }
		public bool CanSetMode() { return HasAttribute( "fnSetMode", DataAttributeType.Function ); }
		public bool CanSetMemberState() { return HasAttribute( "fnSetMemberState", DataAttributeType.Function ); }

		public DataObjectReference ClosedGroupMode
		{
			get { return this.GetDataObjectReferenceSafe( "closedGroupMode" ); }
			set { this.SetDataObjectReference( "closedGroupMode", value, false ); }
		}

		public DataObjectReference Document
		{
			get { return this.GetDataObjectReferenceSafe( "document" ); }
		}

		public bool HaveDocument
		{
			get { return HasAttribute( "document", DataAttributeType.DataObjectReference ); }
		}

		public bool ImplicitCallProfile
		{
			get { return GetFlag( "flags", 0x0020 ); }
			set { SetFlag( "flags", 0x0020, value ); }
		}

		public bool IsPriorityGroup
		{
			get { return GetFlag( "flags", 0x0040 ); }
			set { SetFlag( "flags", 0x0040, value ); }
		}

		public DataObjectReference IVRWelcomePrompt
		{
			get { return this.GetDataObjectReferenceSafe( "ivrWelcomePrompt" ); }
			set { this.SetDataObjectReference( "ivrWelcomePrompt", value, false ); }		
		}

		public string MailAddress
		{
			get { return GetStringSafe( "mail" ); }
			set { SetAttributeString( "mail", value, DataAttributeType.String ); }
		}

		/// <summary>
		/// Each entry is "address;objectId;enabled;priority;userId;expires;field6;available", e.g.
		/// "1001;ab;1;2;42;60;x;0" gives an enabled member with priority 2, user id 42 and expiry
		/// 60 that is not available.
		/// </summary>
		public IReadOnlyList<TelephonyGroupDataObjectMember> Members
		{
			get
			{
				var attr = GetAttribute( "members" );

				// An invalid attribute yields the shared empty array rather than a new list.
				if( !attr.IsValid )
					return Empty<TelephonyGroupDataObjectMember>.Array;

				var res = new List<TelephonyGroupDataObjectMember>( attr.Count );

				for( int i = 0, ii = attr.Count; i < ii; ++i )
				{
					var m_parts = attr.GetString( i ).Split( new char[] { ';' } );

					// Entries with fewer than eight fields are skipped; fields beyond the eighth
					// are ignored.
					if( m_parts.Length >= 8 )
					{
						int priority, expires, userId;

						// Field 4 serves twice, as the id of the "user" reference and, parsed, as
						// UserId; numbers that fail to parse become 0.
						res.Add( new TelephonyGroupDataObjectMember(
							/* address */          m_parts[0],
							/* enabled */          m_parts[2] == "1",
							/* member */           new DataObjectReference( Context, "user", m_parts[4], m_parts[6] ),
							/* member priority */  Int32.TryParse( m_parts[3], out priority ) ? priority : 0,
							/* object id */        m_parts[1],
							/* route expires */    Int32.TryParse( m_parts[5], out expires ) ? expires : 0,
							/* user id */          Int32.TryParse( m_parts[4], out userId ) ? userId : 0,
							/* available */        m_parts[7] == "1"
						) );
					}
				}

				return res;
			}
			set
			{
				// Writes a single empty string; the getter splits that into one field and skips
				// it, so Members then reads back empty.
				if( value == null || value.Count == 0 )
				{
					SetAttributeString( "members", String.Empty, DataAttributeType.String );
				}
				else
				{
					// Fields are written in the order the getter reads them, with the same "1"/"0"
					// encoding for booleans.
					var stra = new String[value.Count];

					for( var i = 0; i < value.Count; ++i )
					{
						var val = value[i];

						// Writes field 6 as an empty one, so field 6 read back by the getter is
						// not round-tripped through this setter.
						stra[i] =
							val.Address + ";" +
							val.ObjectId + ";" +
							( val.IsEnabled ? "1" : "0" ) + ";" +
							val.MemberPriority.ToString() + ";" +
							val.UserId.ToString() + ";" +
							val.RouteExpires.ToString() + ";" +
							String.Empty + ";" +
							( val.IsAvailable ? "1" : "0" );
					}

					SetAttributeString( "members", stra, DataAttributeType.String );
				}
			}
		}

		public DataObjectReference OpenGroupMode
		{
			get { return this.GetDataObjectReferenceSafe( "openGroupMode" ); }
			set { this.SetDataObjectReference( "openGroupMode", value, false ); }
		}

		public bool OverflowNoLoggedOnAgents
		{
			get { return GetFlag( "flags", 0x0010 ); }
			set { SetFlag( "flags", 0x0010, value ); }
		}

		public int QueueCallsCount { get { return this.GetInt32Safe( "queueCallsCount" ); } }
		public DateTime? QueueCallsLongestWaitingSinceUtc { get { var date = this.GetDateTimeUtcSafe( "queueCallsEarliestUtc" ); return ( date == null ) ? (DateTime?)null : date.Value; } }

		/// <summary>
		/// Parsed lazily and cached: the XML is reparsed only when m_status has no value or the
		/// stored text differs from m_lastStatusXml, which is updated before parsing.
		/// </summary>
		public TelephonyGroupDataObjectStatus Status
		{
			get
			{
				var xml = this.GetStringSafe( "statusXml" );

				if( m_status == null || xml != m_lastStatusXml )
				{
					m_lastStatusXml = xml;

					if( !String.IsNullOrEmpty( xml ) )
					{
						try
						{
							using( var sr = new StringReader( xml ) )
							using( var xr = XmlReader.Create( sr ) )
							{
								// Expects a root "status" element with a "presence" attribute,
								// followed by optional children read strictly in the order from,
								// to, title, description, source, ringMode; each check looks only
								// at the current node, so an element out of that order is not
								// read.
								if( xr.Read() && xr.LocalName == "status" )
								{
									var presence = xr.GetAttribute( "presence" );
									DateTimeOffset? from = null, to = null;
									string title = null, source = null, ringMode = null, description = null;

									// Moves past the root start tag so the first child becomes the
									// current node.
									xr.ReadStartElement();

									DateTimeOffset dtmp;

									// ReadElementContentAsString moves past the element even when
									// the date fails to parse, so the next check sees the
									// following sibling.
									if( xr.LocalName == "from" && DateTimeOffset.TryParse( xr.ReadElementContentAsString(), out dtmp ) )
										from = dtmp;

									if( xr.LocalName == "to" && DateTimeOffset.TryParse( xr.ReadElementContentAsString(), out dtmp ) )
										to = dtmp;

									if( xr.LocalName == "title" )
										title = xr.ReadElementContentAsString();

									if( xr.LocalName == "description" )
										description = xr.ReadElementContentAsString();

									if( xr.LocalName == "source" )
										source = xr.ReadElementContentAsString();

									if( xr.LocalName == "ringMode" )
										ringMode = xr.ReadElementContentAsString();

									// handle some inconsistencies:

									PresenceStatus avail;

									// "available" is mapped to Online; any other text is parsed
									// case-insensitively, and null or unknown text gives Unknown.
									if( "available".Equals( presence, StringComparison.OrdinalIgnoreCase ) )
										avail = PresenceStatus.Online;
									else if( !Enum.TryParse<PresenceStatus>( presence, true, out avail ) )
										avail = PresenceStatus.Unknown;

									GroupModeSource by;

									if( !Enum.TryParse<GroupModeSource>( source, true, out by ) )
										by = GroupModeSource.Unknown;
							
									GroupRingMode ringm;

									// The names "overflowProgram" and "overflow" are mapped by
									// hand before falling back to a case-insensitive enum parse,
									// with Unknown when that fails.
									if( "overflowProgram".Equals( ringMode, StringComparison.OrdinalIgnoreCase ) )
										ringm = GroupRingMode.OverflowAfterProgram;
									else if( "overflow".Equals( ringMode, StringComparison.OrdinalIgnoreCase ) )
										ringm = GroupRingMode.ImmediateOverflow;
									else if( !Enum.TryParse<GroupRingMode>( ringMode, true, out ringm ) )
										ringm = GroupRingMode.Unknown;
							
									m_status = new TelephonyGroupDataObjectStatus(
										avail,
										ringm,
										by,
										title,
										description,
										from,
										to
									);
								}
							}
						}
						catch( Exception ex )
						{
							// The error is logged with the object id and the raw XML, and m_status
							// is left as it was.
							Platform.Current.GetLogWriter( "Error" ).Error( "unhandled exception when parsing status XML for TelephonyGroupDataObject " + ObjectId + ": " + xml, ex );
						}
					}
				}

				// Before any successful parse this returns the all-default struct, with null
				// strings and dates.
				return m_status == null ? default( TelephonyGroupDataObjectStatus ) : m_status.Value;
			}
		}

		internal TelephonyGroupDataObject( WPContext cx, DataObjectContext _cx ) : base( cx, _cx, NAME ) { }
		internal TelephonyGroupDataObject( WPContext cx, DataObjectContext _cx, string id, IReadOnlyList<DataAttribute> attributes ) : base( cx, _cx, NAME, id, attributes ) { }

		/// <summary>
		/// With deviations the argument is "tempClose,deviation", otherwise just "tempClose"; the
		/// call's result is unwrapped from the invocation reply.
		/// </summary>
		public async Task<WPResult> RevertToScheduleAsync(bool deviations)
		{
			return ( await InvokeAttributeAsync( "fnRevertToSchedule", deviations ? "tempClose,deviation" : "tempClose" ).SuppressContextFlow() ).Result;
		}

		public async Task<WPResult> SetModeAsync( string modeId )
		{
			return ( await InvokeAttributeAsync( "fnSetMode", modeId ).SuppressContextFlow() ).Result;
		}

		public async Task<WPResult> SetMemberStateAsync( string memberId, bool loggedOn )
		{
			// The member state is sent as "login" or "logoff" together with the member id.
			return ( await InvokeAttributeAsync( "fnSetMemberState", memberId, loggedOn ? "login" : "logoff" ) ).Result;
		}

		/// <summary>
		/// Cache shared with the Status getter: the last parsed status and the XML text it came
		/// from.
		/// </summary>
		TelephonyGroupDataObjectStatus? m_status;
		string m_lastStatusXml;
	}
}
