/*
 * Carries a serialized error and turns it into a WPResult: AsResult parses Cause as an ErrorCode
 * by name, and if that fails uses ServerTimeout for a "TimedOut" cause in any letter case, or
 * otherwise converts the numeric Code.
 */
using System.Runtime.Serialization;

namespace Welnolin.LanbeNo.Schema
{
    [DataContract]
    sealed class ErrorInfo
    {
        #region Fields

        [DataMember]
        public string Cause;

        [DataMember]
        public int Code;

        [DataMember]
        public string LocalizedMessage;

        [DataMember]
        public string Message;

        [DataMember]
        public int SubCode;

        #endregion Fields

        #region Methods

        [TODO("language context")]
        public WPResult AsResult()
        {
            if (System.Enum.TryParse<ErrorCode>(Cause, out ErrorCode code) == false)
            {
                code = "TimedOut".Equals(Cause, System.StringComparison.OrdinalIgnoreCase) ? ErrorCode.ServerTimeout : Utility2.ConvertHttpCode(Code);
            }

            return new WPResult(code, Message, LocalizedMessage);
        }

        public override string ToString()
        {
            string s = Code.ToString();

            // Example: Code 404, SubCode 3, Message "x" gives "404:3 x"; with SubCode 0 it gives
            // "404 x".
            if (SubCode != 0) { s = s + ":" + SubCode; }

            return s + " " + Message;
        }

        #endregion Methods
    }
}
