/*
 * Names a target object by type and id, filled directly, copied from a WPObject, or from two
 * strings; ToString gives "type:id".
 */
using System.Runtime.Serialization;

namespace Welnolin.LanbeNo.Schema
{
    [DataContract]
    sealed class WPTarget
    {
        #region Fields

        [DataMember]
        public string ObjectId;

        [DataMember]
        public string ObjectType;

        #endregion Fields

        #region Constructors

        public WPTarget() { }

        /// <summary>
        /// obj must not be null; only its id and type are copied.
        /// </summary>
        public WPTarget(WPObject obj)
        {
            this.ObjectId = obj.ObjectId;
            this.ObjectType = obj.ObjectType;
        }

        /// <summary>
        /// Parameters are type then id, the reverse of the field order above.
        /// </summary>
        public WPTarget(string type, string id)
        {
            this.ObjectType = type;
            this.ObjectId = id;
        }

        #endregion Constructors

        #region Methods

        public override string ToString()
        {
            return this.ObjectType + ":" + this.ObjectId;
        }

        #endregion Methods
    }
}
