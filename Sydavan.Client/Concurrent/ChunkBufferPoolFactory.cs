/*
 * Keeps one process-wide registry of ChunkBufferPool instances keyed by an identifier, creating a
 * pool on the first request for an identifier and returning the same pool afterwards. The static
 * constructor starts two timers whose callbacks run on timer threads: one logs every registered
 * pool every 30 minutes, and the other empties each pool's idle buffers every 60 minutes. Every
 * access to the registry, the timer callbacks included, locks the dictionary object, so lookups,
 * additions, logging and cleanup never interleave.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Sydavan.Client.Concurrent
{
    internal class ChunkBufferPoolFactory
    {
        private static ConcurrentDictionary<Object, ChunkBufferPool> _chunkBufferPools = new ConcurrentDictionary<Object, ChunkBufferPool>();

        /// <summary>
        /// Periods are in milliseconds: 30 * 60000 is 1,800,000 ms, or 30 minutes, and 60 * 60000
        /// is one hour.
        /// </summary>
        private static long loggingPeriod = 30 * 60000;
        private static long cleanupPeriod = 60 * 60000;
        private static System.Timers.Timer poolLoggerTimer = new System.Timers.Timer(loggingPeriod);
        private static System.Timers.Timer poolCleanerTimer = new System.Timers.Timer(cleanupPeriod);

        static ChunkBufferPoolFactory()
        {
            poolLoggerTimer.Elapsed += new System.Timers.ElapsedEventHandler((Object sender, System.Timers.ElapsedEventArgs args) =>
                {
                    lock (_chunkBufferPools)
                    {
                        if (_chunkBufferPools.Count > 0)
                        {
                            Sydavan.Client.Logger.LogInfo(String.Format("Number of currently used buffer pools: {0}. Details: ", _chunkBufferPools.Count), false);
                            foreach (var pool in _chunkBufferPools)
                            {
                                Sydavan.Client.Logger.LogInfo(String.Format("\t{0}", pool.Value.ToString()), false);
                            }
                        }
                    }
                });
            poolCleanerTimer.Elapsed += new System.Timers.ElapsedEventHandler((Object sender, System.Timers.ElapsedEventArgs args) =>
                {
                    // Only idle queued buffers are freed; buffers that are handed out stay in use
                    // and return to their pools as usual.
                    lock (_chunkBufferPools)
                    {
                        foreach (var pool in _chunkBufferPools)
                        {
                            pool.Value.FreeMemory();
                        }
                    }
                });
            poolLoggerTimer.Start();
            poolCleanerTimer.Start();
        }

        public static ChunkBufferPool CreateOrGetBufferPool(Object identifier, int maxNumberOfBuffersToUse, int bufferSize, bool useMemoryMappedFile)
        {
            lock (_chunkBufferPools)
            {
                ChunkBufferPool pool;

                _chunkBufferPools.TryGetValue(identifier, out pool);
                if (pool != null)
                {
                    // A pool's settings are fixed once it is created, so asking for the same
                    // identifier with a different size, count or mode throws instead of returning
                    // a pool that does not match.
                    if (pool.BufferSize != bufferSize || pool.MaxNumberOfBuffersToUse != maxNumberOfBuffersToUse || pool.UseMemoryMappedFiles != useMemoryMappedFile)
                    {
                        throw new ArgumentException(String.Format("Cannot change the buffer pool settings without restarting the client. Additional information: {0},"
                            + " new maxNumberOfBuffersToUse = {1}, new bufferSize = {2}, new useMemoryMappedFile = {3}", pool, maxNumberOfBuffersToUse, bufferSize, useMemoryMappedFile));
                    }
                }
                else
                {
                    pool = new ChunkBufferPool(maxNumberOfBuffersToUse, bufferSize, useMemoryMappedFile);
                    _chunkBufferPools.TryAdd(identifier, pool);
                }
                return pool;
            }
        }

        /// <summary>
        /// Drops every pool from the registry. Holders of a pool keep using it, but it is no longer
        /// logged or cleaned, and the next request for its identifier builds a new pool.
        /// </summary>
        public static void ResetBufferPools()
        {
            lock (_chunkBufferPools)
            {
                _chunkBufferPools.Clear();
            }
        }
    }
}
