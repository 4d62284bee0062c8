/*
 * Serializable description of the client application: name, version, version suffix, user agent
 * and an MD5 checksum string.
 */
using System.Runtime.Serialization;

namespace Welnolin.LanbeNo.Schema
{
    [DataContract]
    sealed class WPApp
    {
        #region Fields

        [DataMember]
        public string ChecksumMd5;

        [DataMember]
        public string Name;

        [DataMember]
        public string UserAgent;

        [DataMember]
        public string Version;

        [DataMember]
        public string VersionSuffix;

        #endregion Fields
    }
}
