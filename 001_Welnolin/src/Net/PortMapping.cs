/*
 * Holds a port mapping as a local and remote transport address, a transport, a lifetime and a
 * description, and orders and compares mappings field by field. The Description is excluded from
 * both ordering and equality.
 */
using System;

namespace Welnolin.Net
{
    public sealed class PortMapping : IEquatable<PortMapping>, IComparable<PortMapping>
    {
        public readonly string Description;
        public readonly int LifeTime;
        public readonly TransportAddress Local;
        public readonly TransportAddress Remote;
        public readonly Transport Transport;

        /// <summary>
        /// False for both a null and an empty description.
        /// </summary>
        public bool HaveDescription => !string.IsNullOrEmpty(Description);

        /// <summary>
        /// Returns a value indicating whether this port mapping object is valid,
        /// i.e. whether the 'local' and 'remote' parameters were initialized with valid objects.
        /// </summary>
        public bool IsValid => Local.IsValid && Remote.IsValid;

        public PortMapping(TransportAddress local, TransportAddress remote,
            Transport transport, string description, int lifeTime = 0)
        {
            Local = local;
            Remote = remote;
            Transport = transport;
            Description = description;
            // LifeTime defaults to 0 when the caller omits it.
            LifeTime = lifeTime;
        }

        /// <summary>
        /// Compares Local, then Remote, then Transport, then LifeTime, and returns the first
        /// non-zero result. Two mappings that differ only in Description compare as 0 and are
        /// therefore Equal.
        /// </summary>
        public int CompareTo(PortMapping other)
        {
            int r;

            if ((r = Local.CompareTo(other.Local)) != 0)
                return r;

            if ((r = Remote.CompareTo(other.Remote)) != 0)
                return r;

            if ((r = Transport.CompareTo(other.Transport)) != 0)
                return r;

            if ((r = LifeTime.CompareTo(other.LifeTime)) != 0)
                return r;

            return 0;
        }

        public bool Equals(PortMapping other) => CompareTo(other) == 0;

        public override string ToString()
        {
            return "Local={0} Remote={1} Transport={2} LifeTime={3} Description={4}"
              .f(Local.ToString(), Remote.ToString(), Transport.ToString(), LifeTime, Description);
        }
    }
}
