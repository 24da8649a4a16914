/*
 * Inserts every entry of a dictionary into a NamedCache in parallel and blocks the caller until
 * all entries are done. DoBulkInsert checks the input, registers the dictionary in a process-wide
 * list so the same dictionary cannot be bulk-inserted twice at once, stores the job in instance
 * fields and queues thread-pool workers. Each worker pulls entries from one shared enumerator
 * under a lock and writes them through InsertObject, which records failures instead of throwing.
 * The worker that completes the last entry signals an event, which wakes DoBulkInsert. It then
 * unregisters the dictionary and raises one BulkAddException if any entry failed. Because the job
 * lives in instance fields, a runner handles one DoBulkInsert call at a time.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;

namespace Sydavan.Client
{
    /// <summary>
    /// The BulkInsertRunner class is used by the NamedCache class to enable
    /// support for its AddAll-related methods.
    /// 
    /// It supports creating threads and coordinating the insertion of multiple
    /// objects in a dictionary into the cache.
    /// </summary>
    internal class BulkInsertRunner
    {
        /// <summary>
        /// Shared by every runner in the process and updated with Interlocked, so it counts
        /// queued workers across all concurrent bulk inserts.
        /// </summary>
        private static int _activeThreadPoolWorkItems = 0;
        /// <summary>
        /// Caps the workers queued for a single bulk insert; it is read once, when the type is
        /// first used.
        /// </summary>
        private static int _maxThreadPoolWorkItems = DataAccessor.ConcurrentRequests;
        /// <summary>
        /// Dictionaries whose insert is in progress, guarded by a lock on typeof(BulkInsertRunner)
        /// because every runner shares this list; Contains matches them through the dictionary's
        /// Equals.
        /// </summary>
        private static ArrayList _bulkInsertJobs = new ArrayList();

        /// <summary>
        /// Set by the worker that completes the final entry; DoBulkInsert blocks on it until then.
        /// </summary>
        private ManualResetEvent _completedMRE = new ManualResetEvent(false);
        private IDictionary _job;
        /// <summary>
        /// Shared by all workers and touched only under lock(this), since one enumerator cannot be
        /// advanced by several threads at once.
        /// </summary>
        private IDictionaryEnumerator _jobEnumerator;
        /// <summary>
        /// Counts processed entries, successes and failures alike; reaching _job.Count ends the
        /// wait.
        /// </summary>
        private int _completedCount;
        /// <summary>
        /// Incremented with Interlocked because failing inserts can run on several workers at the
        /// same time.
        /// </summary>
        private int _insertErrorCount;
        /// <summary>
        /// Overwritten by each failure, so the inner exception reported is whichever failure was
        /// recorded last.
        /// </summary>
        private Exception _lastException;
        private NamedCache _nc;
        private bool _performWriteThrough;

        internal void DoBulkInsert(IDictionary objects, NamedCache nc, bool performWriteThrough)
        {
            if (objects == null)
            {
                throw new ArgumentNullException("objects");
            }
            if (nc == null)
            {
                throw new ArgumentNullException("nc");
            }
            // An empty dictionary would queue zero workers, and nothing would ever set the event,
            // so the method returns before registering or waiting.
            if (objects.Count == 0)
            {
                return;
            }

            // A second call with the same dictionary object is rejected while the first call is
            // still running; any other dictionary proceeds.
            lock (typeof(BulkInsertRunner))
            {
                if (_bulkInsertJobs.Contains(objects))
                {
                    throw new InvalidOperationException(
                        StringResources.ERR_BulkInsertAlreadyRunning);
                }
                _bulkInsertJobs.Add(objects);
            }

            // Workers read these fields, so they must be set before FireUpThreads queues any
            // worker.
            _nc = nc;
            _job = objects;
            _performWriteThrough = performWriteThrough;

            _jobEnumerator = objects.GetEnumerator();
            _completedCount = 0;
            _insertErrorCount = 0;
            _lastException = null;
            // Clears a signal left over from an earlier call on this runner, so WaitOne waits for
            // this job's workers.
            _completedMRE.Reset();

            this.FireUpThreads();

            _completedMRE.WaitOne();

            // Unregistering after the wait lets the same dictionary be bulk-inserted again later.
            lock (typeof(BulkInsertRunner))
            {
                _bulkInsertJobs.Remove(_job);
            }
            
            // Failed entries do not stop the run; they are reported together only after every
            // entry has been attempted. For example, 2 failures out of 10 entries format the
            // message with 2 and 10.
            if (_insertErrorCount > 0)
            {
                throw new BulkAddException(
                    string.Format(
                        StringResources.ERR_BulkInsertFailed,
                        _insertErrorCount,
                        _job.Count),
                    _lastException);
            }
        }

        /// <summary>
        /// Queues no more workers than there are entries. For example, with a cap of 8, a job of 3
        /// entries gets 3 workers, while a job of 100 entries gets 8, and each of those pulls
        /// entries until the enumerator runs out.
        /// </summary>
        private void FireUpThreads()
        {
            int count = Math.Min(_maxThreadPoolWorkItems, _job.Count);

            for (int i = 0; i < count; i++)
            {                
                ThreadPool.QueueUserWorkItem(new WaitCallback(this.DoWork));
                Interlocked.Increment(ref _activeThreadPoolWorkItems);
            }
        }

        /// <summary>
        /// Computes the default CreateInfo once per worker and reuses it for every entry this
        /// worker handles.
        /// </summary>
        private void DoWork(object state)
        {
            //
            // Use the _nc default policy for all entries inserted
            //
            CreateInfo defaultCreateInfo = _nc.DefaultCreatePolicy.GenerateCreateInfo(_nc.ApplicationNamespace.AppId);

            //
            // If the cache is client-cached, we want to populate
            // the client-cache as we insert
            //
            bool addToClientCache = _nc.AllowClientCaching;

            while (true)
            {
                DictionaryEntry entry;
                // MoveNext and Current are read under one lock, so two workers never receive the
                // same entry.
                lock (this)
                {
                    if (_jobEnumerator.MoveNext() == false)
                    {
                        break;
                    }
                    entry = (DictionaryEntry)_jobEnumerator.Current;
                }

                // Runs outside the lock so inserts proceed concurrently; InsertObject catches its
                // own exceptions, so every entry taken always reaches the count below.
                this.InsertObject(entry, defaultCreateInfo, addToClientCache);

                lock (this)
                {
                    _completedCount++;
                    // For example, with 5 entries the fifth completion sets the event and leaves
                    // the loop; other workers leave when MoveNext returns false.
                    if (_completedCount == _job.Count)
                    {
                        _completedMRE.Set();
                        break;
                    }
                }
            }

            Interlocked.Decrement(ref _activeThreadPoolWorkItems);
        }

        /// <summary>
        /// Writes one entry. A null value deletes the key instead of storing it. A
        /// SydavanObjDescriptor value supplies its own policy and metadata; any other value is
        /// stored with the default policy and no metadata. Exceptions are caught and recorded,
        /// never rethrown.
        /// </summary>
        private void InsertObject(DictionaryEntry entry, CreateInfo defaultCreateInfo, bool addToClientCache)
        {
            SydavanObjDescriptor descriptor = null;

            try
            {
                // An unsupported or null key throws here, and the catch below counts that entry as
                // failed.
                StateServerKey key = GetKey(entry.Key);

                DataAccessor serverAccessor = DataAccessor.CreateDataAccessor(key, false);
                serverAccessor.AllowCaching = addToClientCache;

                if (entry.Value == null)
                {
                    //
                    // Clear the entry if exists
                    //
                    serverAccessor.Delete(DeleteOptions.ForceDelete);
                    // The deletion counts as a completed entry, and no write-through to the
                    // backing store happens for it.
                    return;
                }

                descriptor = entry.Value as SydavanObjDescriptor;

                if (descriptor != null)
                {
                    // Clears any exception from an earlier attempt, so afterwards InsertException
                    // reflects only this insert.
                    descriptor.InsertException = null;

                    CreateInfo createInfo;
                    if (descriptor.Policy == null)
                    {
                        createInfo = defaultCreateInfo;
                    }
                    else
                    {
                        createInfo = descriptor.Policy.GenerateCreateInfo(_nc.ApplicationNamespace.AppId);
                    }

                    MemoryStream ms = new MemoryStream();
                    // GetBuffer returns the stream's whole internal array, which can be longer
                    // than the data, so Put receives ms.Length as the byte count.
                    serverAccessor.InternalSerialize(ms, descriptor.Obj);

                    PutParams stateServerPutParams = new PutParams ();
                    stateServerPutParams.CreateInfo = createInfo;
                    stateServerPutParams.ObjectMetadata = descriptor.Metadata;
                    stateServerPutParams.PutOptions = PutOptions.None;

                    Sydavan.Client.QuerySupport.IndexedPropertiesManager indexMgr = 
                        Sydavan.Client.QuerySupport.IndexedPropertiesManager.GetManager(descriptor.Obj.GetType());
                    // Indexed properties are looked up by the object's runtime type, not the
                    // dictionary's declared value type.
                    stateServerPutParams.PropertyCollection = indexMgr.GetIndexedProperties(descriptor.Obj);

                    serverAccessor.Put(
                        stateServerPutParams,
                        descriptor.Obj,
                        ms.GetBuffer(),
                        0,
                        (int)ms.Length);

                    ms.Close();

                    // After Put, the version is read from the put parameters and copied onto
                    // objects that hold one.
                    IOptimisticConcurrencyVersionHolder ocvHolder =
                        descriptor.Obj as IOptimisticConcurrencyVersionHolder;
                    if (ocvHolder != null)
                    {
                        ocvHolder.OptimisticConcurrencyVersion =
                            new OptimisticConcurrencyVersion(
                                stateServerPutParams.ObjectVersion);
                    }

                    // Write-through runs only after the cache Put succeeds; if Store fails, the
                    // entry is counted as failed even though the cache already holds the object.
                    if (_performWriteThrough && _nc.BackingStoreAdapter != null)
                    {
                        _nc.BackingStoreAdapter.Store(
                            new CachedObjectId(key, _nc.DataAccessorFactoryTypeIndex),
                            descriptor.Obj);
                    }
                }
                else
                {
                    // A plain value follows the same steps as a descriptor, but always with the
                    // default policy and no metadata.
                    MemoryStream ms = new MemoryStream();
                    serverAccessor.InternalSerialize(ms, entry.Value);

                    PutParams stateServerPutParams = new PutParams ();
                    stateServerPutParams.CreateInfo = defaultCreateInfo;
                    stateServerPutParams.ObjectMetadata = null;
                    stateServerPutParams.PutOptions = PutOptions.None;
                    Sydavan.Client.QuerySupport.IndexedPropertiesManager indexMgr = 
                        Sydavan.Client.QuerySupport.IndexedPropertiesManager.GetManager(entry.Value.GetType());
                    stateServerPutParams.PropertyCollection = indexMgr.GetIndexedProperties(entry.Value);

                    serverAccessor.Put(
                        stateServerPutParams,
                        entry.Value,
                        ms.GetBuffer(),
                        0,
                        (int)ms.Length);

                    ms.Close();

                    IOptimisticConcurrencyVersionHolder ocvHolder =
                        entry.Value as IOptimisticConcurrencyVersionHolder;
                    if (ocvHolder != null)
                    {
                        ocvHolder.OptimisticConcurrencyVersion =
                            new OptimisticConcurrencyVersion(
                                stateServerPutParams.ObjectVersion);
                    }

                    if (_performWriteThrough && _nc.BackingStoreAdapter != null)
                    {
                        _nc.BackingStoreAdapter.Store(
                            new CachedObjectId(key, _nc.DataAccessorFactoryTypeIndex),
                            entry.Value);
                    }
                }
            }
            catch (Exception e)
            {
                // The descriptor is still null when the key lookup or the delete fails, so those
                // failures are recorded only in the runner's counters.
                if (descriptor != null)
                {
                    descriptor.InsertException = e;
                }
                _lastException = e;
                Interlocked.Increment(ref _insertErrorCount);
            }
        }

        /// <summary>
        /// Key types are matched exactly against string, Guid, byte[] and CachedObjectId; any other
        /// type throws ArgumentException.
        /// </summary>
        private StateServerKey GetKey(object key)
        {
            ApplicationNamespace appNamespace = this._nc.ApplicationNamespace;
            StateServerKey SSKey = new StateServerKey();

            Type type = key.GetType();
            if (type == typeof(string))
            {
                SSKey = appNamespace.CreateKey((string)key);
            }
            else if (type == typeof(Guid))
            {
                SSKey = appNamespace.CreateKey((Guid)key);
            }
            else if (type == typeof(byte[]))
            {
                SSKey = appNamespace.CreateKey((byte[])key);
            }
            else if (type == typeof(CachedObjectId))
            {
                SSKey = ((CachedObjectId)key).Key;
            }
            else
            {
                throw new ArgumentException(StringResources.ERR_InvalidHashtableKey);
            }

            // Every key gets the NamedCache's type index, which replaces the one carried by a
            // CachedObjectId key.
            SSKey.TypeIndex = this._nc.DataAccessorFactoryTypeIndex;
            return SSKey;
        }
    }

    /// <summary>
    /// DoBulkInsert raises this exception after all entries have been attempted, with the last
    /// recorded failure as its inner exception.
    /// </summary>
    [global::System.Serializable]
    public class BulkAddException : StateServerException
    {
        internal BulkAddException()
            : base("Add", -115, null)
        {
        }

        internal BulkAddException(string message)
            : base("Add", -115, null, message)
        {
        }

        internal BulkAddException(string message, Exception inner)
            : base("Add", -115, null, message, inner)
        {
        }

        protected BulkAddException(
          global::System.Runtime.Serialization.SerializationInfo info,
          global::System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
