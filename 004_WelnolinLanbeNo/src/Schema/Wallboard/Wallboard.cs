/*
 * Wallboard monitoring messages: a sensor list request, a start request naming a sensor that
 * returns a monitor id with its current value and state, change notifications carrying that
 * monitor id, and a stop request by monitor id. Wire names come from the class names, so
 * WPWallboardMonitorStartRequest becomes "wp-wallboard-monitor-start".
 */
using System.Runtime.Serialization;

namespace Welnolin.LanbeNo.Schema.Wallboard
{
    [DataContract]
    sealed class WPWallboardMonitorStartRequest : WPRequest<WPWallboardMonitorStartResponse>
    {
        [DataMember]
        public string SensorName;        
    }

    [DataContract]
    sealed class WPWallboardMonitorStartResponse : WPResponse
    {
        [DataMember]
        public decimal CurrentValue;

        /// <summary>
        /// Stop requests and wallboard notifications carry a field with the same MonitorId name.
        /// </summary>
        [DataMember]
        public string MonitorId;

        [DataMember]
        public string SensorName;

        [DataMember]
        public string State;
    }

    [DataContract]
    sealed class WPWallboardMonitorChangedNotification : WPWallboardNotification
    {
        [DataMember]
        public decimal CurrentValue;     
        
        [DataMember]
        public string State;
    }

    [DataContract]
    sealed class WPWallboardMonitorStopRequest : WPRequest<WPWallboardMonitorStopResponse>
    {
        [DataMember]
        public string MonitorId;
    }

    [DataContract]
    sealed class WPWallboardMonitorStopResponse : WPResponse
    {
    }

    /// <summary>
    /// Shared base that gives every wallboard notification its MonitorId and SensorName.
    /// </summary>
    [DataContract]
    abstract class WPWallboardNotification : WPNotification
    {
        #region Fields

        [DataMember]
        public string MonitorId;

        [DataMember]
        public string SensorName;

        #endregion Fields

        #region Constructors

        protected WPWallboardNotification() { }

        #endregion Constructors
    }

    [DataContract]
    sealed class WPWallboardSensorListRequest : WPRequest<WPWallboardSensorListResponse>
    {
    }

    [DataContract]
    sealed class WPWallboardSensorListResponse : WPResponse
    {
        /// <summary>
        /// A jagged array, so each sensor entry can hold a different number of strings.
        /// </summary>
        [DataMember]
        public string[][] Sensors;
    }
}
