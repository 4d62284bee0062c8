/*
 * Pairs one chunk's metadata with its list of planned calls, and renders itself as the chunk key
 * followed by the item count, as in "key : 3 items".
 */
using System.Collections.Generic;
using Welnolin.LanbeNo.DataObjects;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    public class ChunkInfo
    {
        public ChunkInfo()
        {
            Items = new List<PlannedCall>();
            Meta = new ChunkMeta();
        }

        public ChunkMeta Meta { get; }
        public List<PlannedCall> Items { get; }

        public override string ToString()
        {
            return $"{Meta} : {Items.Count} items";
        }
    }
}
