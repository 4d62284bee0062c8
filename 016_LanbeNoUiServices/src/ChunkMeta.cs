/*
 * Identifies one stored chunk by its key and a sequence number; ToString yields the key passed
 * through OrEmpty.
 */
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Helpers;

namespace LanbeNo.Ui.Services
{
    public class ChunkMeta
    {
        public string ChunkKey { get; set; }
        public int SequenceNumber { get; set; }

        public override string ToString()
        {
            return ChunkKey.OrEmpty();
        }
    }
}
