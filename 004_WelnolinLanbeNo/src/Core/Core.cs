using Welnolin.LanbeNo.Schema;

using System.ComponentModel;
using System.Runtime.Serialization;

namespace Welnolin.LanbeNo.Core
{
	/// <summary>
	/// Severity of the simple message informantion
	/// </summary>
	[DefaultValue(SimpleMessageSeverity.Unknown)]
	public enum SimpleMessageSeverity
	{
		/// <summary>
		/// Values are explicit because they cross the wire; keep them unchanged.
		/// </summary>
		Unknown		= 0,
		Normal		= 1,
		Error		= 2,
		Warning		= 3,
		Critical	= 4,
		Diagnostics	= 5,
		Debug		= 6,
		Statistics	= 7,
	}

	/// <summary>
	/// Impact of an update.
	/// </summary>
	[DefaultValue(UpdateSeverity.Unknown)]
	public enum UpdateSeverity
	{
		Unknown				= 0,
		Critical			= 1,
		Preferred			= 2,
	}

	/// <summary>
	/// Update file type.
	/// </summary>
	[DefaultValue(UpdateFileType.Unknown)]
	public enum UpdateFileType
	{
		Unknown				= 0,
		Executable			= 1,
		MSI					= 2,
		ZipFile				= 3,

		Exe					= Executable,
		Msi					= MSI,
	}

}

namespace Welnolin.LanbeNo.Schema.Core
{
	/// <summary>
	/// Wire values for system status; they match the first three ServerSystemStatus members
	/// numerically.
	/// </summary>
	[DataContract]
	enum SystemStatus
	{
		[EnumMember] Normal				= 0,
		[EnumMember] Shutdown			= 1,
		[EnumMember] PendingShutdown		= 2,
	}
}
