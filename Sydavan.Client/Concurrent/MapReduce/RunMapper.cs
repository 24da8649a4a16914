/*
 * Drives the map phase on one host. The constructor finds this host's split indexes in the
 * invocation's split assignment, queues them, and sizes the worker count from the slots per node,
 * the queue length and the processor count. Execute starts that many workers; each builds its own
 * output accumulator and dequeues splits from the shared queue until it is empty, running each one
 * through the MapTask. With a combiner, the workers' accumulators are merged through a MergeTree
 * and closed, and in single-result mode the aggregate value is returned and the accumulator is
 * cached by invocation id. Without a combiner, output goes straight to the partition writers,
 * which are closed after all workers end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace Sydavan.Client.Concurrent.MapReduce
{
    internal class RunMapper<IK, IV, MK, MV, OK, OV>
    {
        ConcurrentQueue<int> _splitIndexesForThisHost;
        RunMapContext<IK, IV, MK, MV> _runMapContext;
        IMapperWrapper<IK, IV, MK, MV> _mapperWrapper;
        List<NamedMapSplit> _inputSplitList;
        InvocationParameters<NamedMapSplit> _invocationParameters;
        int _numberOfWorkers;
        int _numberOfSplits;
        uint _invocationId;
        bool _isSingleResultOptimization;
        TaskFactory tFactory = new TaskFactory();

        // <summary>
        // Contains the SingleKeyMapOutputAccumulator objects of the map tasks run with the single
        // result optimization. The key is the invocation id.
        // @see WrappingMapOutputAccumulator
        // </summary>
        public static ConcurrentDictionary<uint, SingleKeyMapOutputAccumulator<IK, IV, MK, MV>> CombinerCacheByInvocationId = new ConcurrentDictionary<uint, SingleKeyMapOutputAccumulator<IK, IV, MK, MV>>();

        internal RunMapper(InvocationParameters<NamedMapSplit> invocationParameters)
        {
            Logger.LogInfo("Starting the mapper. Parameters: " + invocationParameters, false);
            _invocationParameters = invocationParameters;
            int numberOfWorkersAux = 0;

            // One MapTask serves every worker; its RunSplit makes a new reader and new serializers
            // on each call.
            _mapperWrapper = new MapTask<IK, IV, MK, MV, OK, OV>(invocationParameters);
            _invocationId = invocationParameters.AppId;

            // Defaults are used for the constants passed to the constructor.
            _runMapContext = new RunMapContext<IK, IV, MK, MV>(
                            invocationParameters.HadoopPartitionToSydavanPartitionMapping, _invocationId,
                            NamedMapConstants.MAP_OUTPUTCHUNKSIZE_KB, NamedMapConstants.MAP_HASHTABLESIZE, NamedMapConstants.MAP_MAXTEMPMEMORY_KB, false, 0, _mapperWrapper, _mapperWrapper.Partitioner);
            _isSingleResultOptimization = invocationParameters.IsSingleResultOptimization;

            _inputSplitList = invocationParameters.InputSplits;
            
            // For specific (named) host Ips ...
            List<int> indexList = null;
            // The first local address with an assignment entry wins. TryGetValue leaves indexList
            // null on a miss, so the loop moves on to the next address.
            foreach (IPAddress hostIP in ServerConnectionPool.GetLocalInterfaces())
            {
                if (null != invocationParameters.InputSplitAssignment)
                {   // Get the split indexes.
                    invocationParameters.InputSplitAssignment.TryGetValue(hostIP, out indexList);
                }

                if (null != indexList)
                    break;
            }

            // An empty list is treated the same as no assignment.
            if (null != indexList && indexList.Count > 0)
            {
                _numberOfSplits = indexList.Count;
                _splitIndexesForThisHost = new ConcurrentQueue<int>(indexList);
                // For example, 4 slots, 10 splits and 8 processors give 4 workers; 16 slots, 3
                // splits and 2 processors give 3, then 2. Math.Max keeps at least one worker when
                // slots per node is zero or negative.
                numberOfWorkersAux = Math.Max(1, Math.Min(invocationParameters.NumberOfSlotsPerNode, _splitIndexesForThisHost.Count));
                if (Environment.ProcessorCount < numberOfWorkersAux)
                {
                    numberOfWorkersAux = Environment.ProcessorCount;
                }
                Logger.LogInfo(String.Format("Number of worker threads within the mapper: {0}", numberOfWorkersAux), false);
            }
            else
            {
                // With no splits, Execute returns before any worker touches the null queue.
                _numberOfSplits = 0;
                _splitIndexesForThisHost = null;
                numberOfWorkersAux = 0;
            }

            _numberOfWorkers = numberOfWorkersAux;
        }

        public MapperResult<IK, IV, MK, MV, OK, OV> Execute()
        {
            System.Diagnostics.Stopwatch stopWatch = System.Diagnostics.Stopwatch.StartNew();
            long ellapsedTime = 0;
            bool isAggResultSet = false;
            MapReduceConfiguration<IK, IV, MK, MV, OK, OV> configuration = (MapReduceConfiguration<IK, IV, MK, MV, OK, OV>)_invocationParameters.JobParameter;
            CustomSerializer<MV> valueDeserializer = (CustomSerializer<MV>)Utils.Instantiate(configuration.MVSerializerType);

            // If input splits is zero, return 0 mappers
            if (0 == _numberOfSplits)
            {
                stopWatch.Stop();
                ellapsedTime = stopWatch.ElapsedMilliseconds;
                return new MapperResult<IK, IV, MK, MV, OK, OV>(_invocationId,
                                                           isAggResultSet, default(MV), 0, ellapsedTime, valueDeserializer);
            }

            MV aggregatedValue = default(MV);
            if (true == _mapperWrapper.HasCombiner)
            {
                // The tree is given the worker count. RunTask runs one worker slot and returns its
                // accumulator, and DoMerge folds one worker's accumulator into another.
                MergeTree<WrappingMapOutputAccumulator<IK, IV, MK, MV>> mergeTree = new MergeTree<WrappingMapOutputAccumulator<IK, IV, MK, MV>>(_numberOfWorkers)
                {
                    RunTask = () =>
                    {
						return RunSlot();
                    },
                    DoMerge = (to, from) =>
                    {
                        to.MergeInKeyValuesFromAnotherCombiner(from);
                    }
                };
                
                WrappingMapOutputAccumulator<IK, IV, MK, MV> mergedAccumulator = mergeTree.Execute(tFactory);
				mergedAccumulator.Close();
                
                if (true == _isSingleResultOptimization)
                {
                    // The cast holds because RunSlot builds a SingleKeyMapOutputAccumulator
                    // whenever single-result mode is on. TryAdd leaves any existing entry for the
                    // same id in place.
                    aggregatedValue = ((SingleKeyMapOutputAccumulator<IK, IV, MK, MV>)mergedAccumulator).GetAggregateValue();
                    RunMapper<IK, IV, MK, MV, OK, OV>.CombinerCacheByInvocationId.TryAdd(
                                    _invocationId, ((SingleKeyMapOutputAccumulator<IK, IV, MK, MV>)mergedAccumulator));
                    isAggResultSet = true;
                }
            }
            else
            {    
                LinkedList<Task> threadList = new LinkedList<Task>();
                PassthruMapOutputAccumulator<IK, IV, MK, MV> accumulator =
                                    new PassthruMapOutputAccumulator<IK, IV, MK, MV>(_runMapContext);

                // Gives the writer cache a fresh, empty array before any worker writes, so writers
                // from an earlier run are not reused.
                accumulator.Partitions.Reset(_runMapContext);
                // Start all threads
                for (int i = 0; i < this._numberOfWorkers; i++)
                {
                    // Each worker makes its own PassthruMapOutputAccumulator; the one built here
                    // only closes the writers afterwards.
                    threadList.AddFirst(tFactory.StartNew(() =>
                    {
                        RunSlot();
                        return;
                    }));
                }

                // Wait until all threads end working...
                System.Runtime.ExceptionServices.ExceptionDispatchInfo failure = null;
                // Every task is awaited even after a failure, so the writers are closed only once
                // all workers have stopped.
                foreach (Task task in threadList)
                {
                    try
                    {
                        task.Wait();
                    }
                    catch (AggregateException ae)
                    {
                        // The first failure is rethrown with its stack once every task has ended
                        // and the writers are closed.
                        failure = failure ?? System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ae.InnerException);
                    }
                }

                accumulator.Close();
                failure?.Throw();
            }

            stopWatch.Stop();
            ellapsedTime = stopWatch.ElapsedMilliseconds;
            return new MapperResult<IK, IV, MK, MV, OK, OV>(_invocationId, isAggResultSet, aggregatedValue, _numberOfSplits, ellapsedTime, valueDeserializer);
        }

        private WrappingMapOutputAccumulator<IK, IV, MK, MV> RunSlot()
        {
            MapOutputAccumulator<IK, IV, MK, MV> accumulator = null;

            if (true == _isSingleResultOptimization)
            {
                if (false == _mapperWrapper.HasCombiner)
                {
                    // This is thrown inside a worker task, so Execute receives it wrapped in the
                    // task's AggregateException.
                    throw new MapReduceException("Single result optimization requires specifying a combiner");
                }
                accumulator = new SingleKeyMapOutputAccumulator<IK, IV, MK, MV>(_runMapContext);
            }
            else if (true == _mapperWrapper.HasCombiner)
            {
                accumulator = new IncrementalMapOutputAccumulator<IK, IV, MK, MV>(_runMapContext);
            }
            else
            {
                accumulator = new PassthruMapOutputAccumulator<IK, IV, MK, MV>(_runMapContext);
            }

            // TryDequeue hands each split index to exactly one worker. A worker stops when the
            // queue is empty, so faster workers take more splits.
            while (_splitIndexesForThisHost.TryDequeue(out int splitIndex))
            {
                _mapperWrapper.RunSplit(accumulator, _inputSplitList[splitIndex], splitIndex);
            }

            return (WrappingMapOutputAccumulator<IK, IV, MK, MV>)accumulator;
        }
    }
}
