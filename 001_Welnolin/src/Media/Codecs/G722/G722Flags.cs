/*
 * Internal bit flags; SampleRate8000 and Packed combine, and both set gives 0x03.
 */
using System;

namespace Welnolin.Media.Codecs.G722
{
    [Flags]
    enum G722Flags : int
    {
        None = 0x00,

        SampleRate8000 = 0x01,
        Packed = 0x02
    }
}
