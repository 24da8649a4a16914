/*
 * Routes map operations to task schedulers chosen by partition number and limits concurrent writes
 * per partition. The constructor learns the local IPv4 addresses and the server connection limit,
 * then RefreshThreadPool maps each partition to a TaskFactory and a write semaphore.
 * Schedule*Operation methods pick a factory by partition, or the local one, and pass to
 * ScheduleOperation, which takes a partition permit for writes, starts a task that waits on the
 * supplied operation's Result, and makes callers wait when too many operations are running.
 * GetInstance keeps one instance per process, and one static lock orders its creation, refreshes
 * and task starts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Sydavan.Dotnet.Interop;

namespace Sydavan.Client.Concurrent
{
    internal class ServerConnectionPool
    {
        /// <summary>
        /// Fixed en-US format so the timestamp in the missing-factory log message is culture
        /// independent.
        /// </summary>
        public static DateTimeFormatInfo DTFI = new CultureInfo("en-US", false).DateTimeFormat;
        private HostToPartitionsMapping _hostToPartitionsMapping;
        private List<IPAddress> _localInterfaces;
        private readonly int _poolSize;
        private readonly int _maxSimultaneousWrites;
        private TaskFactory _localFactory = null;
        private TaskFactory _priorityLocalFactory = null;
        /// <summary>
        /// Both dictionaries are keyed by partition and rebuilt together under _poolRefreshLock.
        /// </summary>
        private ConcurrentDictionary<int?, TaskFactory> _taskFactoriesPerPartition = new ConcurrentDictionary<int?, TaskFactory>();
        private ConcurrentDictionary<int?, Semaphore> _writeControlSemaphoresPerPartition = new ConcurrentDictionary<int?, Semaphore>();
        /// <summary>
        /// At most two writes to one partition are in flight at a time.
        /// </summary>
        private const int MAP_MAX_SIMULTANEOUS_WRITES_TO_PARTITION = 2;
        private CancellationTokenSource _cancelTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Static, so shared by all instances: guards _instance creation, pool refreshes and task
        /// starts in ScheduleOperation.
        /// </summary>
        private static readonly Object _poolRefreshLock = new Object();

        public ServerConnectionPool(HostToPartitionsMapping hostToPartitionsMapping, int threadsPerHost)
        {
            _hostToPartitionsMapping = hostToPartitionsMapping;
            bool localHostHasPartitions = _hostToPartitionsMapping.DoesLocalHostHavePartitions();

            _localInterfaces = GetLocalInterfaces();
            _maxSimultaneousWrites = MAP_MAX_SIMULTANEOUS_WRITES_TO_PARTITION;
            // For example threadsPerHost 16 with a server limit of 10 gives 9 allowed connections,
            // so the pool size is 9.
            _poolSize = Math.Min(threadsPerHost, GetNumberOfAllowedConnections());
            Logger.LogInfo($"Setting per host connection thread pool size to: {_poolSize}", false);

            // Without local partitions there are no local factories, and local operations fall
            // back to random partitions.
            if (localHostHasPartitions)
            {
                _localFactory = new TaskFactory();
                _priorityLocalFactory = new TaskFactory();
            }
            else
            {
                _localFactory = _priorityLocalFactory = null;
            }
            
            // Forced, because the mapping was just stored and would otherwise compare equal and
            // skip building the dictionaries.
            RefreshThreadPool(hostToPartitionsMapping, true);
        }

        public ServerConnectionPool(int threadsPerHost) : this(HostToPartitionsMapping.GetCurrent(), threadsPerHost)
        {
        }

        public void RefreshThreadPool(HostToPartitionsMapping hostToPartitionsMapping, bool bForceToRefresh)
        {
            lock (_poolRefreshLock)
            {
                // Rebuilds only when the mapping changed or a refresh is forced.
                if (!hostToPartitionsMapping.Equals(_hostToPartitionsMapping) || bForceToRefresh)
                {
                    _taskFactoriesPerPartition.Clear();
                    _writeControlSemaphoresPerPartition.Clear();
                    _hostToPartitionsMapping = hostToPartitionsMapping;

                    //Create thread pools
                    foreach (IPAddress host in hostToPartitionsMapping.GetHosts())
                    {
                        TaskFactory tFactory;
                        if (_localInterfaces.Contains(host) && _localFactory != null)
                        {
                            tFactory = _localFactory;
                        }
                        else
                        {
                            // Each remote host gets its own scheduler shared by all its
                            // partitions, capping that host's concurrency at _poolSize.
                            IOCompletionPortTaskScheduler  iocpScheduler = new IOCompletionPortTaskScheduler(_poolSize, _poolSize);
                            tFactory = new TaskFactory(iocpScheduler);
                        }

                        //Map each partition with it's corresponding TaskFactory
                        foreach (int partition in hostToPartitionsMapping.GetPartitions(host))
                        {
                            _taskFactoriesPerPartition.TryAdd(partition, tFactory);
                            // Fresh semaphores each refresh; ScheduleOperation holds the instance
                            // it waited on, so a pending release goes to that old semaphore.
                            _writeControlSemaphoresPerPartition.TryAdd(partition, new Semaphore(_maxSimultaneousWrites, _maxSimultaneousWrites));
                        }
                    }
                }
            }

        }

        private static ServerConnectionPool _instance = null;

        /// <summary>
        /// Static counter of operations running across all pools; ScheduleOperation compares it
        /// with maxNumberPending.
        /// </summary>
        private static int _operationCounter = 0;

        /// <summary>
        /// Lazily created with threadsPerHost equal to the connection limit, so its pool size is
        /// that limit.
        /// </summary>
        public static ServerConnectionPool GetInstance()
        {
            lock (_poolRefreshLock)
            {
                if (_instance == null)
                {
                    try
                    {
                        _instance = new ServerConnectionPool(GetNumberOfAllowedConnections());
                    }
                    catch (StateServerException sse)
                    {
                        throw new InvalidOperationException("Could not create a new instance of ServerConnectionPool class", sse);
                    }
                }
            }

            return _instance;
        }
        
        /// <summary>
        /// Per-thread Random seeded by thread id, used to pick a partition when no local factory
        /// exists.
        /// </summary>
        private static ThreadLocal<Random> rand = new ThreadLocal<Random>(() => new Random(Thread.CurrentThread.ManagedThreadId));

        /// <summary>
        /// Partition must lie in [0, PART_DEF_MAXPART); a partition absent from the mapping has no
        /// semaphore, so its writes run without the per-partition limit.
        /// </summary>
        public Task<TValue> ScheduleWriteOperation<TValue>(object callerType, Task<TValue> operation, int partition, int maxNumberPending)
        {
            if (partition < 0 || partition >= NamedMapConstants.PART_DEF_MAXPART)
            {
                throw new ArgumentOutOfRangeException("Illegal partition number: " + partition);
            }

            Semaphore partitionSemaphore;
            _writeControlSemaphoresPerPartition.TryGetValue(partition, out partitionSemaphore);
            return ScheduleOperation<TValue>(GetTaskFactoryForPartition(partition), callerType, operation, maxNumberPending, partitionSemaphore);
        }

        /// <summary>
        /// Reads take no permit and are never throttled by pending count.
        /// </summary>
        public Task<TValue> ScheduleReadOperation<TValue>(object callerType, Task<TValue> operation, int partition)
        {
            if (partition < 0 || partition >= NamedMapConstants.PART_DEF_MAXPART)
            {
                throw new ArgumentOutOfRangeException("Illegal partition number: " + partition);
            }

            return ScheduleOperation<TValue>(GetTaskFactoryForPartition(partition), callerType, operation, 0, null);
        }

        /// <summary>
        /// With no local factory, the operation goes out as a write to a random partition, keeping
        /// its pending limit.
        /// </summary>
        public Task<TValue> ScheduleLocalOperation<TValue>(object callerType, Task<TValue> operation, int maxNumberPending)
        {
            if (_localFactory == null)
            {
                return ScheduleWriteOperation<TValue>(callerType, operation, rand.Value.Next(NamedMapConstants.PART_DEF_MAXPART), maxNumberPending);
            }

            return ScheduleOperation<TValue>(_localFactory, callerType, operation, maxNumberPending, null);
        }

        /// <summary>
        /// With no local factory, the operation is scheduled as a read on a random partition.
        /// </summary>
        public Task<TValue> ScheduleLocalOperation<TValue>(object callerType, Task<TValue> operation)
        {
            if (_localFactory == null)
            {
                return ScheduleReadOperation<TValue>(callerType, operation, rand.Value.Next(NamedMapConstants.PART_DEF_MAXPART));
            } 
            
            return ScheduleOperation<TValue>(_localFactory, callerType, operation, 0, null);
        }

        /// <summary>
        /// Same fallback as the plain local read, but with a local factory the separate priority
        /// factory is used.
        /// </summary>
        public Task<TValue> SchedulePriorityLocalOperation<TValue>(object callerType, Task<TValue> operation)
        {
            if (_priorityLocalFactory == null)
            {
                return ScheduleReadOperation<TValue>(callerType, operation, rand.Value.Next(NamedMapConstants.PART_DEF_MAXPART));
            }

            return ScheduleOperation<TValue>(_priorityLocalFactory, callerType, operation, 0, null);
        }

        public static int GetNumberOfAllowedConnections()
        {
            try
            {
                CMapKVAccessor accessor = new CMapKVAccessor(new StateServerKey()); //Set to Zero
                // One server connection is reserved for control operations; for example a limit of
                // 10 gives 9, and any limit of 3 or less gives 2.
                return Math.Max(accessor.GetMaxSvrConn() - 1, 2); // Reserve 1 connection for control operations
            }
            catch (StateServerException sse)
            {
                throw new InvalidOperationException("Cannot obtain the value for the max_svc_conn parameter.", sse);
            }
        }

        /// <summary>
        /// Collects this machine's IPv4 unicast addresses so RefreshThreadPool can recognise mapped
        /// hosts that are local; a NetworkInformationException becomes a StateServerException with
        /// a network-error cause.
        /// </summary>
        public static List<IPAddress> GetLocalInterfaces()
        {
            List<IPAddress> localInterfaces = new List<IPAddress>();
            try
            {
                string realAddr = String.Empty;

                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                //We only consider IPv4 here, since the partition mapping doesn't yet support IPv6.
                foreach (NetworkInterface intfc in nics)
                {
                    foreach (UnicastIPAddressInformation ipInfo in intfc.GetIPProperties().UnicastAddresses)
                    {
                        if (ipInfo.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            realAddr = ipInfo.Address.ToString();
                            try
                            {
                                localInterfaces.Add(IPAddress.Parse(realAddr));
                            }
                            catch
                            {
                                //Ignore - may just be two interfaces with the same IP address.
                            }
                        }
                    }
                }

                return localInterfaces;
            }
            catch (NetworkInformationException ex)
            {
                throw new StateServerException(null, (int)ExceptionCause.NetworkError, null, "Cannot get a list of local network interfaces", ex);
            }
        }

        /// <summary>
        /// Cancels the shared token: tasks whose body has not started are cancelled, and later
        /// ScheduleOperation calls throw OperationCanceledException.
        /// </summary>
        public void Close()
        {
            _cancelTokenSource.Cancel();
        }

        protected TaskFactory GetTaskFactoryForPartition(int partitionNumber)
        {
            TaskFactory tf;
            _taskFactoriesPerPartition.TryGetValue(partitionNumber, out tf);
            if (tf == null)
            {
                // When a partition has no factory, the calling frame's type name is logged and the
                // local factory is used instead.
                System.Reflection.MethodBase callerMethod = new StackTrace().GetFrame(1).GetMethod(); //Get caller name if we got null as a result
                string methodName = callerMethod.ReflectedType.Name;
                Logger.LogError(String.Format("Null TaskFactory was retrieved. Method name: {0}, timestamp: {1}.", methodName, DateTime.Now.ToString("s", DTFI)), true);
                tf = _localFactory;
            }

            return tf;
        }

        protected Task<TValue> ScheduleOperation<TValue>(TaskFactory tFactory, object callerType, Task<TValue> operation, int maxNumberPending, Semaphore partitionSemaphore)
        {
            Task<TValue> task = null;
            CancellationToken ct = _cancelTokenSource.Token;

            // Blocks the caller before scheduling; with two permits per partition, a third write
            // waits until one of the first two finishes.
            if (partitionSemaphore != null)
                partitionSemaphore.WaitOne();

            lock (_poolRefreshLock)
            {
                try
                {
                    // The task body blocks on operation.Result, so a scheduler thread is held
                    // until the operation finishes, and its exceptions surface through this task.
                    task = tFactory.StartNew<TValue>(() =>
                        {
                            ct.ThrowIfCancellationRequested();
                            // Counts only while a body is running, which is what the pending check
                            // reads.
                            Interlocked.Increment(ref _operationCounter);
                            try
                            {
                                TValue result = operation.Result;
                                Logger.LogVerboseMsg(String.Format("operation: {0}, concurrency counter: {1}", operation.Id, _operationCounter), false);
                                return result;
                            }
                            finally
                            {
                                Interlocked.Decrement(ref _operationCounter);

                                // The permit is returned whether the operation succeeds or throws.
                                if (partitionSemaphore != null)
                                    partitionSemaphore.Release();
                            }
                        }, _cancelTokenSource.Token);

                    // A task cancelled before its body ran never reaches the finally above, so its
                    // permit is released here.
                    if (partitionSemaphore != null)
                        task.ContinueWith(t => partitionSemaphore.Release(), CancellationToken.None, TaskContinuationOptions.OnlyOnCanceled, TaskScheduler.Default);
                }
                catch (AggregateException aex)
                {
                    foreach (Exception ex in aex.InnerExceptions)
                    {
                        Logger.LogError(String.Format("{0} - {1}", aex.Message, ex.Message), false);
                    }
                    // Rethrows the first inner exception with its original stack trace after
                    // logging all of them.
                    ExceptionDispatchInfo.Capture(aex.InnerException).Throw();
                }
            }

            // Back-pressure: when a limit is given and more operations are running than allowed,
            // the caller waits for its own task; for example limit 4 with counter 5 waits, and
            // Close ends the wait with OperationCanceledException.
            if (maxNumberPending > 0 && _operationCounter > maxNumberPending && task != null)
            {
                try
                {
                    task.Wait(ct);
                }
                catch (AggregateException aex)
                {
                    ExceptionDispatchInfo.Capture(aex.InnerException).Throw();
                }
            }

            // After Close, callers get OperationCanceledException instead of a task.
            if (ct.IsCancellationRequested)
            {
                ct.ThrowIfCancellationRequested();
            }

            return task;
        }
    }
}
