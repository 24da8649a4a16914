/*
 * Keeps one running value per map output key and folds each new value into it by running the
 * combiner on the stored and new values. Combine drives the combiner through combinerWrapper,
 * which, as CombinerWrapper does, reports a non-null result by calling SaveCombineResult. When
 * physical memory use passes a threshold, new keys skip the dictionary and go straight to their
 * partition's grid transport. Close sends the stored values to their partitions.
 */
using System;
using System.Collections.Concurrent;

namespace Sydavan.Client.Concurrent.MapReduce
{
    /// <summary>
    /// Implementation of <see cref="MapOutputAccumulator"/> that is optimized for use with reducers that
    /// return one value and their incremental version.
    /// </summary>
    internal class IncrementalMapOutputAccumulator<IK, IV, MK, MV> : WrappingMapOutputAccumulator<IK, IV, MK, MV>
    {
        private const int BYTES_IN_MB = 1024 * 1024;

        /// <summary>
        /// Created for Environment.ProcessorCount concurrent writers with room for 300000 entries.
        /// </summary>
        ConcurrentDictionary<MK, MV> _keyValueAccumulator = new ConcurrentDictionary<MK, MV>(Environment.ProcessorCount, 300000);
        TwoValueEnumerable<MV> _iterable = new TwoValueEnumerable<MV>();
        /// <summary>
        /// These fields, together with the two below, carry state from Combine into
        /// SaveCombineResult, so combines on one instance must not overlap.
        /// </summary>
        MK _currentlyCombiningKey;
        MV _currentlyCombiningValue;
        bool _combinerEmittedResult;
        /// <summary>
        /// _iteration counts only values stored or forwarded as new keys and starts at 0, so the
        /// first such value triggers a check.
        /// </summary>
        static int MEMORY_CHECK_FREQUENCY = 100000;
        double _lowMemoryThreshold = 1.0;
        bool _lowMemory = false;
        long _iteration;

        public IncrementalMapOutputAccumulator(RunMapContext<IK, IV, MK, MV> mapContext) : base(mapContext)
        {
            // The constant is a percentage: a value of 80 would give 0.8 of total physical memory.
            _lowMemoryThreshold = 0.01 * NamedMapConstants.MAP_LOW_MEMORY_THRESHOLD;
        }

        /// <summary>
        /// Emits reduction result to output accumulator and unlocks the entry.
        /// </summary>
        /// <param name="key">Key to emit result for</param>
        /// <param name="value">Reduction result</param>
        public override void SaveCombineResult(MK key, MV value)
        {
            // A second result for the same combine, or a result for another key, is rejected.
            if (_combinerEmittedResult || !_currentlyCombiningKey.Equals(key))
            {
                throw new MapReduceException("Supported combiners should emit one or zero values per key and the emitted key should match the incoming key");
            }
            
            // The stored value is non-null here, because Combine runs the combiner only in that
            // case; an unchanged result needs no write.
            if (!_currentlyCombiningValue.Equals(value))
            {
                _keyValueAccumulator.AddOrUpdate(_currentlyCombiningKey, value, (k, oldValue) =>
                {
                    return value;
                });
            }

            _currentlyCombiningKey = default(MK); // Release

            _currentlyCombiningValue = default(MV);
            _combinerEmittedResult = true;
        }


        // internal only
        public override void Combine(MK key, MV value)
        {
            // Only keys already holding a non-null value are combined; any other key is stored or
            // forwarded as new.
            bool valueFound = _keyValueAccumulator.TryGetValue(key, out _currentlyCombiningValue);

            // If we can combine the value then call the reducer
            if (valueFound && _currentlyCombiningValue != null)
            {
                _currentlyCombiningKey = key;
                _iterable.Reset(_currentlyCombiningValue, value);
                _combinerEmittedResult = false;
                combinerWrapper.Reduce(key, _iterable);
                // If the combiner gives no result, the key is dropped, so the key's next value is
                // stored as new.
                if (!_combinerEmittedResult)
                {
                    MV val;
                    _keyValueAccumulator.TryRemove(_currentlyCombiningKey, out val);
                }
                _currentlyCombiningKey = default(MK);
                return;
            }


            // Else, check if we're running out of memory
            if (_iteration % MEMORY_CHECK_FREQUENCY == 0)
            {
                CheckMemory();
            }
            ++_iteration;


            // Under low memory, new keys go to the transport uncombined; keys already in the
            // dictionary keep combining.
            if (_lowMemory)
            {
                byte[] serializedKey;
                var partition = PartitionerWrapper.GetPartition(key, out serializedKey);
                Partitions.GetGridTransport(partition).Add(key, serializedKey, value);
            }
            else
            {
                _keyValueAccumulator.AddOrUpdate(key, value, (k, oldValue) =>
                {
                    return value;
                });
            }
        }

        private void CheckMemory()
        {
            MEMORYSTATUSEX memInfo = new MEMORYSTATUSEX();
            if (Utils.GlobalMemoryStatusEx(memInfo))
            {
                ulong usedMemory = memInfo.ullTotalPhys - memInfo.ullAvailPhys;
                // With threshold 0.8, 16 GB total and 2 GB available, 14 GB used exceeds 12.8 GB,
                // so the flag is set; a failed status call leaves the flag as it was.
                _lowMemory = usedMemory > _lowMemoryThreshold * memInfo.ullTotalPhys;
                if (_lowMemory)
                {
                    Logger.LogWarning(
                        String.Format("Low memory condition detected; threshold: {0} %, in use: {1} MB, available physical memory: {2} MB",
                        NamedMapConstants.MAP_LOW_MEMORY_THRESHOLD, (int)(usedMemory / BYTES_IN_MB), (int)(memInfo.ullAvailPhys / BYTES_IN_MB))
                        );
                }
            }
        }

        public override void MergeInKeyValuesFromAnotherCombiner(WrappingMapOutputAccumulator<IK,IV,MK,MV> anotherCombiner)
        {
            IncrementalMapOutputAccumulator<IK, IV, MK, MV> anotherInstance = anotherCombiner as IncrementalMapOutputAccumulator<IK, IV, MK, MV>;
            if (anotherInstance != null)
            {
                ConcurrentDictionary<MK, MV> anotherKVs = anotherInstance._keyValueAccumulator;
                foreach (var keyValue in anotherKVs)
                {
                    // Each entry is combined as if it had been emitted here, so keys present in
                    // both accumulators run through the combiner.
                    Combine(keyValue.Key, keyValue.Value);
                }
                // Key value accumulator association should be reset
                anotherKVs.Clear();
            }
        }

        public override void Close()
        {
            bool found = false;
            foreach (MK key in _keyValueAccumulator.Keys)
            {
                MV value = default(MV);
                found = _keyValueAccumulator.TryGetValue(key, out value);
                if (found && value != null)
                {
                    byte[] serializedKey;
                    var partition = PartitionerWrapper.GetPartition(key, out serializedKey);
                    Partitions.GetGridTransport(partition).Add(key, serializedKey, value);
                }
            }
            Partitions.Close();
            // Neither Combine nor Close may follow this, because the dictionary is gone.
            _keyValueAccumulator = null;
        }
    }
}
