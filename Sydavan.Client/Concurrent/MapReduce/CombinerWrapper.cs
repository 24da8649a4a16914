using System.Collections.Generic;

namespace Sydavan.Client.Concurrent.MapReduce
{
    /// <summary>
    /// Adapts a Combiner to the reducer interface; a combine result goes back to the accumulator,
    /// and a null result stores nothing.
    /// </summary>
    internal class CombinerWrapper<IK, IV, MK, MV> : IReducerWrapper<MK, MV>
    {
        private MapOutputAccumulator<IK, IV, MK, MV> _mapOutputAccumulator;
        private Combiner<MK, MV> _combiner;

        public CombinerWrapper(Combiner<MK, MV> combiner, MapOutputAccumulator<IK, IV, MK, MV> mapOutputAccumulator)
        {
            _mapOutputAccumulator = mapOutputAccumulator;
            _combiner = combiner;
        }


        void IReducerWrapper<MK,MV>.RunReducer()
        {
            // Empty because Combiner doesn't need it. In case if we are going to use the same parent
            // interface for Combiner and Reducer we will need to introduce another IReducerWrapper that will
            // encapsulate reducer  under yet another class.
        }

        void IReducerWrapper<MK, MV>.Reduce(MK key, IEnumerable<MV> values)
        {
            MV result = _combiner.Combine(key, values);
            // A null result means there is no value yet, so nothing is saved and the accumulator
            // drops the key.
            if (result != null)
            {
                _mapOutputAccumulator.SaveCombineResult(key, result);
            }
        }
    }
}
