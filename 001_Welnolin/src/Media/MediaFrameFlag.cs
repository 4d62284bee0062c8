/*
 * Byte flags; MarkerFlag and Discontinuity both equal Marker (0x01), so the three cannot be told
 * apart.
 */
using System;

namespace Welnolin.Media
{
    [Flags]
    public enum MediaFrameFlag : byte
    {
        None = 0x00,

        Marker = 0x01,
        Reset = 0x02,
        DuplicateTimestamp = 0x04,

        MarkerFlag = Marker,
        Discontinuity = Marker
    }
}
