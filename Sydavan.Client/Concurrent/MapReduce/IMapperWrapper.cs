/*
 * Runs the map over one indexed input split into an accumulator. It also supplies the serializer
 * types, the partitioner and, when HasCombiner is set, a combiner for the map output.
 */
using System;

namespace Sydavan.Client.Concurrent.MapReduce
{
    interface IMapperWrapper<IK,IV,MK,MV>
    {
        void RunSplit(MapOutputAccumulator<IK, IV, MK, MV> mapOutputAccumulator, object split, int splitIndex);
        System.Type KeySerializer { get; }
        System.Type ValueSerializer { get; }
        IReducerWrapper<MK, MV> GetCombiner(MapOutputAccumulator<IK, IV, MK, MV> consumer, RunMapContext<IK, IV, MK, MV> mapContext);
        PartitionerWrapper<MK, MV> Partitioner { get; }
        bool HasCombiner { get; }
    }
}
