/*
 * Holds PortMapping entries, with Add, Remove, Clear and a read-only list of the current entries.
 */
using System.Collections.Generic;

namespace Welnolin.Net
{
    public interface PortMapper
    {
        void Add(PortMapping map);
        void Clear();
        IReadOnlyList<PortMapping> GetMappings();
        void Remove(PortMapping map);
    }
}
