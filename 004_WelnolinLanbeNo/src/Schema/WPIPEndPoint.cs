/*
 * Holds an address, port and optional transport, with the text form "[address]:port/transport"
 * that ToString writes and TryParse reads back. A port of 0 means no port, and an empty address
 * makes the endpoint invalid. Endpoints sort by address, then port, then transport.
 */
using System;
using System.Runtime.Serialization;

namespace Welnolin.LanbeNo.Schema
{
    [DataContract]
    sealed class WPIPEndPoint : IComparable, IComparable<WPIPEndPoint>
    {
        #region Fields

        [DataMember]
        public string Address;

        [DataMember]
        public int Port;

        [DataMember]
        public string Transport;

        #endregion Fields

        #region Constructors

        public WPIPEndPoint() { }

        public WPIPEndPoint(string address, int port, string transport = null)
        {
            this.Address = address;
            this.Port = port;
            this.Transport = transport;
        }

        #endregion Constructors

        #region Properties

        public bool IsValid
        {
            get { return string.IsNullOrEmpty(Address) == false; }
        }

        public bool HavePort { get { return Port > 0; } }

        #endregion Properties

        #region Methods

        public override string ToString()
        {
            return "[" + this.Address + "]:" + this.Port + (string.IsNullOrEmpty(Transport) ? string.Empty : "/" + Transport);
        }

        public static bool TryParse(string value, out WPIPEndPoint endPoint)
        {
            endPoint = null;

            if (string.IsNullOrEmpty(value)) { return false; }
            if (value[0] != '[') { return false; }

            // The first ']' ends the address, so a bracketed IPv6 address such as "::1" passes
            // through intact.
            int i = value.IndexOf(']');
            if (i < 0) { return false; }

            string transport = null;
            string address = value.Substring(1, i - 1);

            int port;

            if (value.Length <= i + 1)
            {
                port = 0;
            }
            else
            {
                // Anything after ']' must be a colon plus at least one character, so "[a]:" and
                // "[a]x" fail.
                if (value[i + 1] != ':' || value.Length <= i + 2) { return false; }

                // Example: "[::1]:5060/udp" has i = 4 and j = 10, giving transport "udp",
                // remaining value "[::1]:5060" and port text "5060".
                int j = value.IndexOf('/');
                if (j > 0)
                {
                    transport = value.Substring(j + 1);
                    value = value.Substring(0, j);
                }

                if (int.TryParse(value.Substring(i + 2), out port) == false) { return false; }
            }

            endPoint = new WPIPEndPoint(address, port, transport);
            return true;
        }

        int IComparable.CompareTo(object obj)
        {
            var other = obj as WPIPEndPoint;

            // A null or non-endpoint object counts as greater, so this endpoint sorts first.
            return (other != null) ? ((IComparable<WPIPEndPoint>)this).CompareTo(other) : -1;
        }

        int IComparable<WPIPEndPoint>.CompareTo(WPIPEndPoint other)
        {
            if (other == null) { return -1; }

            // A null address sorts after any non-null one, and two null addresses compare by port
            // alone, ignoring transport.
            if (null == this.Address)
            {
                return (null == other.Address) ? this.Port.CompareTo(other.Port) : 1;
            }

            if (null == other.Address) { return -1; }

            // Compares the address first, then the port, then the transport.
            int result = this.Address.CompareTo(other.Address);
            if (result == 0) { result = this.Port.CompareTo(other.Port); }
            // A null transport compares equal to an empty one.
            if (result == 0) { result = (this.Transport ?? "").CompareTo(other.Transport ?? ""); }
            return result;
        }

        #endregion Methods
    }
}
