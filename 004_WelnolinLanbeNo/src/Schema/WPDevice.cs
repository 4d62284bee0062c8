/*
 * Serializable description of the client device: class, operating system details and an
 * identifier, with several members written under lower-case names.
 */
using System;
using System.Runtime.Serialization;

namespace Welnolin.LanbeNo.Schema
{
    [DataContract]
    sealed class WPDevice
    {
        #region Fields

        /// <summary>
        /// Without DataMember, CreatedUTC is not part of the data contract, so serialization
        /// neither writes nor reads it.
        /// </summary>
        public DateTime CreatedUTC;

        [DataMember(Name = "class")]
        public string Class;

        [DataMember(Name = "os")]
        public OS Os;

        [DataMember]
        public string Uid;

        #endregion Fields

        #region Nested Types

        [DataContract]
        public sealed class OS
        {
            [DataMember]
            public string Arch;

            [DataMember(Name = "name")]
            public string Name;

            [DataMember(Name = "platform")]
            public string Platform;

            [DataMember]
            public string Token;

            [DataMember(Name = "version")]
            public string Version;
        }

        #endregion Nested Types
    }
}
