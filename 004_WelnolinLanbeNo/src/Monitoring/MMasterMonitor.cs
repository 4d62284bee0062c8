/*
 * Holds a monitored entry's display name, extension, logged-on flag and target data object
 * reference. Outside code can only read these; code in the same assembly writes them through the
 * base class's setter helpers, naming each property by string.
 */
using System;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.DataObjects;

namespace Welnolin.LanbeNo.Monitoring
{
	#region MMasterMonitor
	public sealed class MMasterMonitor : WPObject
	{
		#region Static fields.
		public const String NAME = "MMasterMonitor";
		#endregion

		#region Properties
	private string m_displayName;
	public string DisplayName
	{
			get
			{
				return m_displayName; 
			}

			internal set
			{
				// The literal must match the property name, so renaming the property means
				// updating it.
				SetPropertyEquatable<string>(ref m_displayName, value, "DisplayName");
			}
	}
	private string m_extension;
	public string Extension
	{
			get
			{
				return m_extension; 
			}

			internal set
			{
				SetPropertyEquatable<string>(ref m_extension, value, "Extension");
			}
	}
	private bool m_loggedOn;
	public bool LoggedOn
	{
			get
			{
				return m_loggedOn; 
			}

			internal set
			{
				// Boolean is a value type, so this uses the struct variant of the helper.
				SetPropertyEquatableStruct<bool>(ref m_loggedOn, value, "LoggedOn");
			}
	}

		public override string ObjectType
		{
			get
			{
				return MMasterMonitor.NAME;
			}
		}
	private DataObjectReference m_TargetDataObject;
	public DataObjectReference TargetDataObject
	{
			get
			{
				return m_TargetDataObject; 
			}

			internal set
			{
				SetPropertyEquatable<DataObjectReference>(ref m_TargetDataObject, value, "TargetDataObject");
			}
	}

		#endregion

		/// <summary>
		/// Only this assembly can create instances; log and context go straight to WPObject.
		/// </summary>
		internal MMasterMonitor(LogWriter log, WPContext cx) :  base(log, cx) { }
	}
	#endregion
}
