/*
 * Runs the user reducer over the intermediate data of one grid partition. RunReducer gets a
 * chunked reader for that partition and the job's app id, passing the sort flag, the
 * memory-mapped-file and stream-correction settings, and the slot count. It then calls Setup,
 * Reduce once per key with its values, and Cleanup, with output going through a ReduceContext to
 * the shared bulk loader. The interface's Reduce member does nothing.
 */
using System;
using System.Collections.Generic;

namespace Sydavan.Client.Concurrent.MapReduce
{
    internal class ReduceTask<IK, IV, MK, MV, OK, OV> : IReducerWrapper<MK, MV>
    {
        private MapReduceConfiguration<IK, IV, MK, MV, OK, OV> _configuration;
        private int _reducePartition;
        private bool _toSort;
        private int _numberOfSlots = Environment.ProcessorCount;
        private BulkLoader<OK, OV> _loader;

        public ReduceTask(InvocationParameters<NamedMapSplit> parameters, int sydavanPartition,
                            int numberOfSlots, BulkLoader<OK, OV> loader)
        {
            _configuration = (MapReduceConfiguration<IK, IV, MK, MV, OK, OV>)parameters.JobParameter;
            _loader = loader;
            _toSort = parameters.IsSortingEnabled;
            _reducePartition = sydavanPartition;
            _numberOfSlots = numberOfSlots;
        }

        /// <summary>
        /// Reads the data from the Map phase stored in the partition associated with this Reduce task
        /// and runs the reducer on each key.
        /// </summary>
        public void RunReducer()
        {
            Reducer<MK, MV, OK, OV> reducer = _configuration.Reducer;
            // Each reducer run gets fresh serializer instances for the job's intermediate types.
            CustomSerializer<MK> middlekeySerializer = (CustomSerializer<MK>)Utils.Instantiate(_configuration.MKSerializerType);
            CustomSerializer<MV> middlevalueSerializer = (CustomSerializer<MV>)Utils.Instantiate(_configuration.MVSerializerType);

			DataGridChunkedCollectionReader<MK, MV> reader = DataGridChunkedCollectionReader<MK, MV>.GetForPartition(
					_reducePartition, _configuration.JobAppId,
					middlekeySerializer, middlevalueSerializer, _toSort, _configuration.UseMemoryMappedFiles, _configuration.AutoCorrectStreamPosition, _numberOfSlots);

            IContext<OK, OV> context = new ReduceContext<IK, IV, MK, MV, OK, OV>(_loader, _configuration);

            // There is no try/finally here: if Setup or Reduce throws, Cleanup is skipped and the
            // exception fails the calling task.
            reducer.Setup(context);
            while (reader.ReadNext())
            {
                reducer.Reduce(reader.Key, reader.Value, context);
            }
            reducer.Cleanup(context);
        }

        public void Reduce(MK key, IEnumerable<MV> values)
        {
        }
    }
}
