/*
 * Announces an available update, described by a full AppInfo record.
 */
namespace Welnolin.LanbeNo.Schema.Core {

	using System.Runtime.Serialization;

	[DataContract]
	internal sealed class UpdateAvailableNotification : WPNotification {
		[DataMember]public AppInfo AppInfo;
	}//sealed class
}//ns
