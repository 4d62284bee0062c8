/*
 * One GSM 06.10 full-rate frame stored inline as fixed short buffers: 76 values, or 152 bytes.
 */
using System.Runtime.CompilerServices;

namespace Welnolin.Media.Codecs.GSM
{

    unsafe struct GSM0610FRFrame
    {
        public fixed short LARc[8];

        public fixed short Nc[4];

        public fixed short bc[4];

        public fixed short Mc[4];

        public fixed short xmaxc[4];

        /// <summary>
        /// Holds four subframes of 13 values each.
        /// </summary>
        public fixed short xMc[52];
    }
}
