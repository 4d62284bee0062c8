/*
 * Serializable operating system name and version, written under lower-case member names.
 */
using System.Runtime.Serialization;

namespace Welnolin.LanbeNo.Schema
{
    [DataContract]
    sealed class WPOsInfo
    {
        #region Fields

        [DataMember(Name = "name")]
        public string Name;

        [DataMember(Name = "version")]
        public string Version;

        #endregion Fields
    }
}
