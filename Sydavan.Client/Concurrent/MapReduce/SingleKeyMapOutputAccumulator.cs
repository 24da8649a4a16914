using System;

namespace Sydavan.Client.Concurrent.MapReduce
{
    /// <summary>
    /// A reusable MapOutputAccumulator optimized for the single key result scenario.
    /// </summary>
    /// <typeparam name="IK">The type representing the input key.</typeparam>
    /// <typeparam name="IV">The type representing the input value.</typeparam>
    /// <typeparam name="MK">The type representing the output key.</typeparam>
    /// <typeparam name="MV">The type representing the output value.</typeparam>
    internal class SingleKeyMapOutputAccumulator<IK, IV, MK, MV> : WrappingMapOutputAccumulator<IK, IV, MK, MV>
    {
        /// <summary>
        /// Output key taken from the first combined pair. Every later pair and every combiner emit
        /// must equal it.
        /// </summary>
        private MK _key;
        private MV _aggregateValue;
        /// <summary>
        /// Set just before each Reduce call and cleared by SaveCombineResult, so the combiner may
        /// emit at most one pair per Reduce.
        /// </summary>
        private bool _combinerResultExpected;
        // This is a reusable enumerable with 2 values (same procedure on every use). 
        private TwoValueEnumerable<MV> _iterable = new TwoValueEnumerable<MV>();

        public SingleKeyMapOutputAccumulator(RunMapContext<IK, IV, MK, MV> mapContext)
            : base(mapContext)
        {
        }

        public override void SaveCombineResult(MK keyin, MV valuein)
        {
            if (!_combinerResultExpected)
                throw new MapReduceException("Combiner can emit only one key-value pair in the single result optimization");
            if (!_key.Equals(keyin))
                throw new MapReduceException(string.Format("All map output keys should be the same in the single result optimization. Keys, {0} and {1}, do not match.", _key, keyin));
            // Skip setting the same value again, although it would not make any difference.
            if (!valuein.Equals(_aggregateValue))
                _aggregateValue = valuein;
            _combinerResultExpected = false;
        }

        public override void MergeInKeyValuesFromAnotherCombiner(WrappingMapOutputAccumulator<IK, IV, MK, MV> anotherCombiner)
        {
            // Accumulators of any other type are ignored, and an empty one (null aggregate)
            // contributes nothing.
            if (anotherCombiner is SingleKeyMapOutputAccumulator<IK, IV, MK, MV>)
            {
                var otherAggregateValue = ((SingleKeyMapOutputAccumulator<IK, IV, MK, MV>)anotherCombiner)._aggregateValue;
                var otherKey = ((SingleKeyMapOutputAccumulator<IK, IV, MK, MV>)anotherCombiner)._key;
                if (otherAggregateValue != null)
                {
                    if (otherKey == null)
                        throw new MapReduceException("Key cannot be null in the current context");
                    Combine(otherKey, otherAggregateValue);
                }
            }
        }

        public override void Combine(MK keyin, MV valuein)
        {
            // A null aggregate means nothing has been combined yet. A null value therefore leaves
            // the accumulator empty, and the next pair is treated as the first.
            if (_aggregateValue == null)
            {
                // First pair to combine with
                if (keyin == null)
                    throw new MapReduceException(string.Format("Key cannot be null in the current context. Value: {0}", valuein));
                _aggregateValue = valuein;
                _key = keyin;
            }
            else
            {
                if (_key == null || !_key.Equals(keyin))
                    throw new MapReduceException(string.Format("All map output keys should be the same in case of single result optimization. Keys, {0} and {1}, do not match.", _key, keyin));

                // Folds the stored value and the new one through the combiner. For example, with a
                // summing combiner, 5 followed by 3 leaves 8 in _aggregateValue.
                _iterable.Reset(_aggregateValue, valuein);
                _combinerResultExpected = true;
                // _aggregateValue is updated inside Reduce
                combinerWrapper.Reduce(_key, _iterable);
            }
        }

        public override void Close()
        {
            // no-op
        }

        public MV CombineTwoValues(MV v1, MV v2)
        {
            // Cleared first so the result is default(MV) if the combiner emits nothing. The key
            // used is the one captured by the first Combine.
            _aggregateValue = default(MV);
            _iterable.Reset(v1, v2);
            _combinerResultExpected = true;
            // _aggregateValue is updated inside Reduce
            combinerWrapper.Reduce(_key, _iterable);
            return _aggregateValue;
        }

        public MV GetAggregateValue()
        {
            return _aggregateValue;
        }
    }
}
