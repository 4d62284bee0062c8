// Stands in for NATUPNPLib, the Windows UPnP NAT traversal COM library (natupnp.dll), as plain
// managed types: a router that keeps the port mappings it is told to add or remove.
using System.Collections.Generic;

namespace NATUPNPLib
{
    public interface INATEventManager
    {
        object ExternalIPAddressCallback { set; }
        object NumberOfEntriesCallback { set; }
    }

    public interface IStaticPortMappingCollection
    {
        void Add(int lExternalPort, string bstrProtocol, int lInternalPort, string bstrInternalClient, bool bEnabled, string bstrDescription);
        void Remove(int lExternalPort, string bstrProtocol);
    }

    public interface IDynamicPortMappingCollection
    {
        void Add(string bstrRemoteHost, int lExternalPort, string bstrProtocol, int lInternalPort, string bstrInternalClient, bool bEnabled, string bstrDescription, int lLeaseDuration);
        void Remove(string bstrRemoteHost, int lExternalPort, string bstrProtocol);
    }

    /// <summary>
    /// One mapping as the router holds it.
    /// </summary>
    public sealed class PortMappingEntry
    {
        public string RemoteHost, Protocol, InternalClient, Description;
        public int ExternalPort, InternalPort, LeaseDuration;
        public bool Enabled;
    }

    public class UPnPNAT
    {
        private readonly PortMappingCollection m_Static = new PortMappingCollection();
        private readonly PortMappingCollection m_Dynamic = new PortMappingCollection();
        private readonly EventManager m_EventManager = new EventManager();

        /// <summary>
        /// Never null in this stub; Windows gives null here when no UPnP router answers.
        /// </summary>
        public IStaticPortMappingCollection StaticPortMappingCollection => m_Static;
        public IDynamicPortMappingCollection DynamicPortMappingCollection => m_Dynamic;
        public INATEventManager NATEventManager => m_EventManager;

        /// <summary>
        /// The mappings added and not removed, static ones first.
        /// </summary>
        public IReadOnlyList<PortMappingEntry> Mappings
        {
            get
            {
                var list = new List<PortMappingEntry>(m_Static.Entries);
                list.AddRange(m_Dynamic.Entries);
                return list;
            }
        }

        private sealed class EventManager : INATEventManager
        {
            public object ExternalIPAddressCallback { get; set; }
            public object NumberOfEntriesCallback { get; set; }
        }

        private sealed class PortMappingCollection : IStaticPortMappingCollection, IDynamicPortMappingCollection
        {
            public readonly List<PortMappingEntry> Entries = new List<PortMappingEntry>();

            public void Add(int lExternalPort, string bstrProtocol, int lInternalPort, string bstrInternalClient, bool bEnabled, string bstrDescription)
                => Add(null, lExternalPort, bstrProtocol, lInternalPort, bstrInternalClient, bEnabled, bstrDescription, 0);

            public void Add(string bstrRemoteHost, int lExternalPort, string bstrProtocol, int lInternalPort, string bstrInternalClient, bool bEnabled, string bstrDescription, int lLeaseDuration)
            {
                // A router keeps one mapping per remote host, external port and protocol; a new
                // add replaces the old one.
                Remove(bstrRemoteHost, lExternalPort, bstrProtocol);
                lock (Entries)
                    Entries.Add(new PortMappingEntry
                    {
                        RemoteHost = bstrRemoteHost, ExternalPort = lExternalPort, Protocol = bstrProtocol, InternalPort = lInternalPort,
                        InternalClient = bstrInternalClient, Enabled = bEnabled, Description = bstrDescription, LeaseDuration = lLeaseDuration,
                    });
            }

            public void Remove(int lExternalPort, string bstrProtocol) => Remove(null, lExternalPort, bstrProtocol);

            public void Remove(string bstrRemoteHost, int lExternalPort, string bstrProtocol)
            {
                lock (Entries)
                    Entries.RemoveAll(e => e.RemoteHost == bstrRemoteHost && e.ExternalPort == lExternalPort
                        && string.Equals(e.Protocol, bstrProtocol, System.StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}
