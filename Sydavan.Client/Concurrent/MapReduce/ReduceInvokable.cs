/*
 * Runs the reduce phase on one host. Eval takes the cached invocation parameters for the app id,
 * keeps the reduce partitions whose grid partition is local, and starts one task per kept
 * partition. Each task runs a ReduceTask that writes through one bulk loader shared by all of
 * them. A semaphore sized to the smaller of the processor count and the kept partition count caps
 * how many run at once. After every task ends, the loader is closed and the first failure is
 * rethrown. Eval returns the number of tasks, and Merge sums two such results.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Sydavan.Client.Concurrent.MapReduce
{
    [Serializable]
    internal class ReduceInvokable<IK, IV, MK, MV, OK, OV> : IInvokable<int?, uint, int>
    {
        private static List<IPAddress> _localInterfaces = ServerConnectionPool.GetLocalInterfaces();

        int IInvokable<int?, uint, int>.Eval(int? partition, uint appId)
        {
            List<Task> threadList = new List<Task>();

            InvocationParameters<NamedMapSplit> invocationParameters =
                    InvocationParameters<NamedMapSplit>.RetrieveFromCache(appId);
            HashSet<int?> localPartitions = invocationParameters.HostToPartitionsMappingParam.GetLocalPartitions();

            int? counter = null;
            // This loop only writes verbose trace output.
            for (int partitionNumber = 0; partitionNumber < localPartitions.Count; partitionNumber++)
            {
                if (true == Utils.traceLevel.TraceVerbose)
                {
                    if (null == counter)
                    {
                        counter = 1;
                        Logger.LogVerboseMsg(String.Format("({0}) [[Local SYDAVAN Partition]]: {1}, ",
                                                            counter, partitionNumber), true);
                    }
                    else
                    {
                        counter += 1;
                        Logger.LogVerboseMsg(String.Format("{0}, ",
                                                            partitionNumber), true);
                    }
                }
            }
            if (null == localPartitions)
            {
                return 0;
            }

            Logger.LogInfo("Starting the reducer...", false);
            int[] hadoopPartitionToSydavanPartitionMapping = invocationParameters.HadoopPartitionToSydavanPartitionMapping;
            List<int> reducePartitions = new List<int>();
            int? counter2 = null;
            for (int hadoopPartitionNumber = 0; hadoopPartitionNumber < hadoopPartitionToSydavanPartitionMapping.Length; hadoopPartitionNumber++)
            {
                // int converts implicitly to int?, so the lookup works on the nullable set. For
                // example, mapping [4, 9, 4] with local {4} keeps reduce partitions 0 and 2.
                if (true == localPartitions.Contains(hadoopPartitionToSydavanPartitionMapping[hadoopPartitionNumber]))
                {
                    // Local Hadoop Partition hadoopPartitionNumber is associated with SYDAVAN partition P = hadoopPartitionToSydavanPartitionMapping[hadoopPartitionNumber].
                    reducePartitions.Add(hadoopPartitionNumber);   // Save the Hadoop Partition number.

                    if (true == Utils.traceLevel.TraceVerbose)
                    {
                        if (null == counter2)
                        {
                            counter2 = 1;
                            Logger.LogVerboseMsg(String.Format("({0}) [[Local Hadoop Partition]]: {1}, ",
                                                            counter2, hadoopPartitionNumber), true);
                        }
                        else
                        {
                            counter2 += 1;
                            Logger.LogVerboseMsg(String.Format("{0}, ",
                                                            hadoopPartitionNumber), true);
                        }
                    }
                }
            }

            // The number of thread processors are the maximum number of thread we can create, if the local
            // hadoop partition is greater than the number of thread processors.
            int numberOfSlots = 0;
            // The worker count is the smaller of the processor count and the local reduce
            // partitions: 8 processors and 3 partitions give 3, while 4 processors and 10
            // partitions give 4.
            if (Environment.ProcessorCount < reducePartitions.Count)
            {
                numberOfSlots = Environment.ProcessorCount;
            }
            else
            {
                numberOfSlots = reducePartitions.Count;
            }
            
            // Every task is started at once and waits on the semaphore, so at most numberOfSlots
            // reducers run together; the same count is also passed to each ReduceTask.
            Semaphore maxParallelTasks = new Semaphore(numberOfSlots, numberOfSlots);
            Logger.LogInfo(String.Format("Number of worker threads within the reducer: {0}, number of local in-use partitions: {1}", numberOfSlots, reducePartitions.Count), false);

            // We have a ReduceTask for each Hadoop partition.
            MapReduceConfiguration<IK, IV, MK, MV, OK, OV> configuration = (MapReduceConfiguration<IK, IV, MK, MV, OK, OV>)invocationParameters.JobParameter;
            CustomSerializer<OK> outputKeySerializer = (CustomSerializer<OK>)Utils.Instantiate(configuration.OKSerializerType);
            CustomSerializer<OV> outputValueSerializer = (CustomSerializer<OV>)Utils.Instantiate(configuration.OVSerializerType);
            // One loader receives the output of every reduce task and is closed only after all of
            // them end.
            BulkLoader<OK, OV> loader = new NamedMap<OK, OV>(configuration.OutputMapName, outputKeySerializer, outputValueSerializer).CreateBulkLoader();

            foreach (int reducePartition in reducePartitions)
            {
                // Read on each iteration, so each task's closure captures its own grid partition;
                // ReduceTask is given this grid number, not the reduce index.
                int sydavanPartition = hadoopPartitionToSydavanPartitionMapping[reducePartition];
                threadList.Add(Task.Factory.StartNew(() =>
                {
                    bool isSortingEnabled = invocationParameters.IsSortingEnabled;
                    maxParallelTasks.WaitOne();
                    try
                    {
                        Logger.LogInfo(String.Format("Reducing partition: {0}, thread id: {1}", sydavanPartition, Thread.CurrentThread.ManagedThreadId), false);
                        new ReduceTask<IK, IV, MK, MV, OK, OV>(invocationParameters, sydavanPartition, numberOfSlots, loader).RunReducer();
                    }
                    finally
                    {
                        // Released in finally, so a failing reducer frees its slot for the tasks
                        // still waiting.
                        maxParallelTasks.Release();
                    }
                    return;
                }));
            }

            System.Runtime.ExceptionServices.ExceptionDispatchInfo failure = null;
            // Every task is awaited even after one fails, so the loader is not closed while other
            // tasks still write to it.
            foreach (Task task in threadList)
            {
                try
                {
                    task.Wait();
                }
                catch (AggregateException ae)
                {
                    // The first inner exception is rethrown with its original stack once every
                    // task has ended and the loader is closed.
                    failure = failure ?? System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ae.InnerException);
                }
            }

            loader.Close();
            failure?.Throw();

            // This count equals the number of local reduce partitions; Merge adds two such counts.
            return threadList.Count;
        }

        int IInvokable<int?, uint, int>.Merge(int result1, int result2)
        {
            return result1 + result2;
        }
    }
}
