using System;

namespace Welnolin.Net
{
    /// <summary>
    /// A host and port pair. The default value, Empty, has a null Host.
    /// </summary>
    public struct TransportAddress : IEquatable<TransportAddress>, IComparable<TransportAddress>
    {
        public static readonly TransportAddress Empty;

        public readonly string Host;
        public readonly int Port;

        /// <summary>
        /// Returns a value indicating whether this <see cref="Host"/> object is valid.
        /// </summary>
        public bool IsValid => Host != null;

        public TransportAddress(string host, int port)
        {
            host.NotNullOrEmpty(nameof(host));
            // Port must be positive when built this way. Only a default value can have a port of
            // zero.
            Constraints.PositiveInteger(port, nameof(port));

            Host = host;
            Port = port;
        }

        public int CompareTo(TransportAddress other)
        {
            int r;
            // Hosts are compared by culture-aware string comparison, then ports. An invalid
            // address has a null Host, which sorts before any other host.
            if ((r = string.Compare(Host, other.Host)) == 0)
                if ((r = Port.CompareTo(other.Port)) == 0)
                    return r;

            return r;
        }

        public bool Equals(TransportAddress other) => CompareTo(other) == 0;

        public override string ToString()
        {
            if (!IsValid)
                return string.Empty;

            // A port of zero or less prints as the host alone, like "[h]". Otherwise the output
            // looks like "[h]:5060".
            if (Port <= 0)
                return '[' + Host + ']';

            return '[' + Host + "]:" + Port;
        }
    }
}
