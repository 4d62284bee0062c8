/*
 * Groups planned calls into chunks of at most 50, and finds a chunk by its key or by a call's
 * ObjectId. Calls added one at a time fill the current chunk until it is full. Chunks read back
 * from storage are merged by key, and the higher sequence number wins. Enumerating flattens every
 * chunk in list order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    public class ChunkedList : IEnumerable<IPlannedCall>
    {
        /// <summary>
        /// Add opens a new chunk once the current one holds this many; for example, the 51st call
        /// starts the second chunk.
        /// </summary>
        const int MaxItemsPerChunk = 50;
        private readonly List<ChunkInfo> _chunks;
        /// <summary>
        /// Only Add sets this field, so chunks passed to the constructor or to AddOrUpdate never
        /// become current, and the first Add after a load starts a new chunk.
        /// </summary>
        private ChunkInfo _currentChunk;

        public ChunkedList()
        {
            _chunks = new List<ChunkInfo>();
        }

        public ChunkedList(IEnumerable<ChunkInfo> chunks) : this()
        {
            foreach (var chunk in chunks)
            {
                _chunks.Add(chunk);
            }
        }

        /// <summary>
        /// adds or updates an existing chunk if needed
        /// </summary>
        /// <param name="updatedChunk"></param>
        public void AddOrUpdate(ChunkInfo updatedChunk)
        {
            var existingChunk = FindChunkWith(updatedChunk.Meta.ChunkKey);
            if (existingChunk == null)
            {
                _chunks.Add(updatedChunk);
                return;
            }

            // An equal or lower sequence number keeps the existing chunk; for example, a stored 4
            // replaces an in-memory 3, but a stored 3 does not.
            if (existingChunk.Meta.SequenceNumber < updatedChunk.Meta.SequenceNumber)
            {
                var indexOfExistingChunk = _chunks.IndexOf(existingChunk);
                if (indexOfExistingChunk > -1)
                {
                    _chunks[indexOfExistingChunk] = updatedChunk;
                }
                else
                {
                    _chunks.Add(updatedChunk);
                }
            }
        }

        public void Add(PlannedCall call)
        {
            var chunk = _currentChunk;
            if (chunk == null)
            {
                chunk = new ChunkInfo();
                _currentChunk = chunk;
                _chunks.Add(chunk);
            }
            else if (chunk.Items.Count + 1 > MaxItemsPerChunk)
            {
                chunk = new ChunkInfo();
                _currentChunk = chunk;
                _chunks.Add(chunk);
            }

            chunk.Items.Add(call);
        }

        public ChunkInfo FindChunkWith(string chunkKey)
        {
            foreach (var chunk in _chunks)
            {
                // Keys are compared ignoring case, and a null key matches the first chunk whose
                // key is also null.
                if (string.Equals(chunkKey, chunk.Meta.ChunkKey, StringComparison.InvariantCultureIgnoreCase))
                    return chunk;
            }

            return null;
        }

        public ChunkInfo FindChunkFor(IPlannedCall callToFind)
        {
            foreach (var chunk in _chunks)
            {
                foreach (var call in chunk.Items)
                {
                    // The first chunk holding a call with the same ObjectId, ignoring case, wins;
                    // null means no chunk holds it.
                    if (string.Equals(callToFind.ObjectId, call.ObjectId, StringComparison.InvariantCultureIgnoreCase))
                        return chunk;
                }
            }

            return null;
        }

        public ChunkInfo[] Chunks => _chunks.ToArray();

        public IEnumerator<IPlannedCall> GetEnumerator()
        {
            // All items are copied into a new list first, so changing the chunks during
            // enumeration does not disturb it.
            var result = new List<IPlannedCall>();
            foreach (var item in _chunks)
            {
                result.AddRange(item.Items);
            }

            return result.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Clear()
        {
            _chunks.Clear();
            _currentChunk = null;
        }
    }
}
