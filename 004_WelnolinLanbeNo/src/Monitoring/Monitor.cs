using Welnolin.LanbeNo;
using System;
using System.ComponentModel;

namespace Welnolin.LanbeNo.Monitoring
{
	/// <summary>
	/// Monitoring has several perspectives which are expressed similarly within the API and relates to
	/// this interface when applicable. They are:
	/// 
	/// <ol>
	/// <li>State of system from a client perspective</li>
	/// <li>State of system/general</li>
	/// <li>Capacity of master</li>
	/// <li>Health snapshot of network locations</li>
	/// </ol>
	/// 
	/// This interface is meant to demonstrate the similarity and parity between those values.
	/// </summary>
	public interface Monitor : IObject
	{
		/// <summary>
		/// Shared state across the monitoring perspectives listed above.
		/// </summary>
		MonitorState State { get; }
	}

	/// <summary>
	/// Represents the health of an activity.
	/// </summary>
	[System.ComponentModel.DefaultValue(MonitorState.Unknown)]
	public enum MonitorState
	{
		/// <summary>
		/// Init is 0, so default(MonitorState) is Init while the declared default is Unknown.
		/// </summary>
		Init,
		Online,
		Offline,
		Partial,
		OutOfService,
		Error,
		Disabled,
		/// <summary>
		/// Int32.MaxValue keeps Unknown clear of any values added later.
		/// </summary>
		Unknown = Int32.MaxValue,

		Active = Online,
		Running = Online
	}
}
