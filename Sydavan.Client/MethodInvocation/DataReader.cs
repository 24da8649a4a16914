using System;
using System.IO;
using System.Threading;

namespace Sydavan.Client.MethodInvocation
{
    /// <summary>
    /// Outcome of one read. A set Exception makes both IsValidResult and IsLocked false, whatever
    /// the status.
    /// </summary>
    internal struct DataReaderResult<T>
    {
        public bool IsValidResult
        {
            get
            {
                return Exception == null && ReadResult.Status == StateServerResult.OK;
            }
        }

        public bool IsLocked
        {
            get
            {
                return Exception == null && ReadResult.Status == StateServerResult.Locked;
            }
        }

        public Exception Exception;

        public ReadResult ReadResult;

        public T Target;
    }

    /// <summary>
    /// An IObjectReader that reads from SCS or from on-disk using DataAccessor
    /// and can also use the SydavanData cache.
    /// </summary>
    internal class DataReader : IDataReader
    {
        #region Private Classes

        /// <summary>
        /// An IObjectReader that can read using a StateServerHandle or
        /// that can read using DataAccessor.
        /// </summary>
        private interface IStoreReader : IDataReader
        {
            /// <summary>
            /// Called before to closing the handle before a lock-retry wait
            /// </summary>
            void FreeHandle();

            /// <summary>
            /// Called after the lock-retry wait to reacquire the handle
            /// </summary>
            void ReAcquireHandle();
        }

        /// <summary>
        /// An IObjectReader implementation that will retry a lock attempt with exponential backoff
        /// </summary>
        private class LockRetryReader : IDataReader
        {
            #region Private Fields

            private IDataReader _innerReader;
            private Action _freeHandle;
            private Action _reacquireHandle;

            #endregion // Private Fields

            #region Construction

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="innerReader">The inner object reader on which to actually do the read</param>
            /// <param name="freeHandle">An Action to free the handle before doing the wait</param>
            /// <param name="reacquireHandle">An Action to re-acquire the handle after doing the wait</param>
            public LockRetryReader(
                IDataReader innerReader,
                Action freeHandle,
                Action reacquireHandle)
            {
                _innerReader = innerReader;
                _freeHandle = freeHandle;
                _reacquireHandle = reacquireHandle;
            }

            #endregion // Construction

            #region IObjectReader Members

            /// <summary>
            /// Read the specified object, retrying with back-off if locked
            /// </summary>
            /// <param name="keyRefAndVersion">The key of the object to read</param>
            /// <returns>The read object</returns>
            public DataReaderResult<T> Read<T>(KeyRefAndVersion keyRefAndVersion)
            {
                // Up to four attempts in all (retries 0 to 3). Only a Locked result is retried;
                // anything else, including errors, is returned at once.
                const int MaxRetries = 3;
                const int BaseRetryTimeMs = 10;
                for (int retries = 0; retries <= MaxRetries; retries++)
                {
                    int waitStartTime = 0;
                    DataReaderResult<T> result = _innerReader.Read<T>(keyRefAndVersion);
                    if (result.IsLocked)
                    {
                        waitStartTime = Environment.TickCount;

                        const int WaitInc = 3;
                        // Backoff doubles per retry: retries 0 gives (1 << 3) * 10 = 80 ms, and
                        // retries 3 gives 640 ms. The sleep is then drawn from [waitTime, 2 *
                        // waitTime), e.g. 80 to 159 ms.
                        int waitTime = (1 << (retries + WaitInc)) * BaseRetryTimeMs;
                        int delta = new Random().Next(waitTime, waitTime * 2) - (Environment.TickCount - waitStartTime);
                        // Waits of 5 ms or less are skipped.
                        if (delta > BaseRetryTimeMs / 2)
                        {
                            try
                            {
                                // The handle is released for the duration of the sleep. The
                                // finally block makes sure the reacquire step runs even if Sleep
                                // is interrupted.
                                _freeHandle();
                                Thread.Sleep(delta);
                            }
                            finally
                            {
                                _reacquireHandle();
                            }
                        }
                    }
                    else
                    {
                        return result;
                    }
                }

                // Reached only after every attempt came back locked. It is reported as Locked with
                // no exception.
                return new DataReaderResult<T>() { ReadResult = new ReadResult(StateServerResult.Locked) };
            }

            /// <summary>
            /// Free up the resources used by the instance
            /// </summary>
            public void Dispose()
            {
                _innerReader.Dispose();
            }

            #endregion // IObjectReader Members
        }

        /// <summary>
        /// An IObjectReader that attempts to read using the SydavanData cache then uses its
        /// innerReader to actually load the data.
        /// </summary>
        private class CacheableObjectReader : IDataReader
        {
            #region Private Fields

            private IDataReader innerReader;

            #endregion // Private Fields

            #region Construction

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="innerReader">The inner object reader on which to actually do the read</param>
            public CacheableObjectReader(IDataReader innerReader)
            {
                this.innerReader = innerReader;
            }

            #endregion // Construction

            #region IObjectReader Members

            /// <summary>
            /// Read the specified object, trying first to use the SydavanData cache
            /// </summary>
            /// <typeparam name="T">The type of the instance</typeparam>
            /// <param name="keyRefAndVersion">The key of the object to read</param>
            /// <returns>The read object</returns>
            public DataReaderResult<T> Read<T>(KeyRefAndVersion keyRefAndVersion)
            {
                StateServerKey key = keyRefAndVersion.SskFromKeyRef;

                // The cache is consulted only for a valid requested version, and a hit requires
                // the cached version to match it exactly. Otherwise the inner reader is used.
                if (keyRefAndVersion.IsValidVersion)
                {
                    CacheEntry sydavanCacheEntry = ClientCache.Instance[key];
                    if (sydavanCacheEntry != null)
                    {
                        if ((int)sydavanCacheEntry.ObjectVersion == keyRefAndVersion.Version)
                        {
                            // Current cache
                            return new DataReaderResult<T> { ReadResult = new ReadResult(StateServerResult.OK, sydavanCacheEntry.CachedObject, keyRefAndVersion.Version, (int)sydavanCacheEntry.ObjectSize, false), Target = (T)sydavanCacheEntry.CachedObject };
                        }
                    }
                }

                DataReaderResult<T> inflated = innerReader.Read<T>(keyRefAndVersion);

                if (inflated.IsValidResult)
                {
                    // Only valid reads are cached, under the store key, with the returned version
                    // and the serialized byte length as size.
                    ClientCache.Instance.Add(key, inflated.Target, (uint)inflated.ReadResult.ObjectVersion, (uint)inflated.ReadResult.Bytes.Length);
                }
                return inflated;
            }

            /// <summary>
            /// Free up the resources used by the instance
            /// </summary>
            public void Dispose()
            {
                innerReader.Dispose();
            }

            #endregion // IObjectReader Members
        }

        /// <summary>
        /// An IObjectReader that deserializes the result
        /// generally going to the "next" one in the chain.
        /// </summary>
        private class DeserializingObjectReader : IDataReader
        {
            #region Private Fields

            private IDataReader innerReader;
            private Deserializer deserializer;

            #endregion // Private Fields

            #region Construction

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="innerReader">The inner object reader on which to actually do the read</param>
            public DeserializingObjectReader(IDataReader innerReader, Deserializer deserializer)
            {
                this.innerReader = innerReader;
                this.deserializer = deserializer;
            }

            #endregion // Construction

            #region IObjectReader Members

            /// <summary>
            /// Read the specified object
            /// </summary>
            /// <typeparam name="T">The type of the instance</typeparam>
            /// <param name="keyRefAndVersion">The key of the object to read</param>
            /// <returns>The read object</returns>
            public DataReaderResult<T> Read<T>(KeyRefAndVersion keyRefAndVersion)
            {
                DataReaderResult<T> result = innerReader.Read<T>(keyRefAndVersion);

                // Errors and Locked results pass through untouched.
                if (!result.IsValidResult)
                {
                    return result;
                }

                byte[] objectData = result.ReadResult.Bytes;
                // No bytes yields a default target while keeping the OK status.
                if (objectData == null)
                {
                    result.Target = default(T);
                }
                else
                {
                    using (MemoryStream memStream = new MemoryStream(objectData))
                    {
                        try
                        {
                            result.Target = (T)deserializer(new MemoryStream(objectData));
                        }
                        catch (Exception ex)
                        {
                            result.Exception = ex;
                        }
                    }
                }
                return result;
            }

            /// <summary>
            /// Free up the resources used by the instance
            /// </summary>
            public void Dispose()
            {
                innerReader.Dispose();
            }

            #endregion // IObjectReader Members
        }

        /// <summary>
        /// An IObjectReader that does the actual work of talking to SCS
        /// </summary>
        private class StoreObjectReader : IDataReader, IStoreReader
        {
            private const int UNUSED_SOSSLIB_ERRCODE = -99;

            /// <summary>
            /// One handle per thread, with all values tracked so Dispose can reach the handles of
            /// every thread.
            /// </summary>
            private ThreadLocal<StateServerHandle> tlsHandles;

            #region Private Fields

            private uint flags;
            private ReadOptions options;
            private static PerfCounters perfCounters = new PerfCounters();

            #endregion // Private Fields

            #region Construction

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="options">The options to use when reading from state server</param>
            public StoreObjectReader(ReadOptions options)
            {
                this.options = options;

                // Each read option maps to its own bit in the flags passed to ReadObjExtOpt.
                if (options.HasFlag(ReadOptions.Lock))
                {
                    flags |= 1u;
                }
                if (options.HasFlag(ReadOptions.KeepLock))
                {
                    flags |= 32u;
                }
                if (options.HasFlag(ReadOptions.IgnoreLocked))
                {
                    flags |= 2u;
                }
                if (options.HasFlag(ReadOptions.ReturnLocked))
                {
                    flags |= 16u;
                }
                // Thread local variables are not serializable, so we make IObjectReader non-serializable.
                tlsHandles = new ThreadLocal<StateServerHandle>(true);
            }

            private StateServerHandle Handle
            {
                get
                {
                    // Created lazily, and again after FreeHandle has cleared it. That is why
                    // ReAcquireHandle has nothing to do.
                    if (!tlsHandles.IsValueCreated || tlsHandles.Value == null)
                    {
                        tlsHandles.Value = new StateServerHandle();
                    }
                    return tlsHandles.Value;
                }
            }

            #endregion // Construction

            #region IObjectReader Members

            /// <summary>
            /// Free up the resources used by the instance
            /// </summary>
            public void Dispose()
            {
                // The swap to null lets only the first Dispose release the handles.
                ThreadLocal<StateServerHandle> handles = Interlocked.Exchange(ref tlsHandles, null);
                if (handles == null)
                {
                    return;
                }
                foreach (StateServerHandle h in handles.Values)
                {
                    if (h != null)
                    {
                        h.Dispose();
                    }
                }
                handles.Dispose();
            }

            /// <summary>
            /// Close the SCS handle
            /// </summary>
            public void FreeHandle()
            {
                if (!tlsHandles.IsValueCreated || tlsHandles.Value == null)
                {
                    return;
                }
                StateServerHandle h = tlsHandles.Value;
                // Cleared before disposing so the next Handle access on this thread opens a fresh
                // handle.
                tlsHandles.Value = null;
                if (h != null)
                {
                    h.Dispose();
                }
            }

            /// <summary>
            /// Do nothing
            /// </summary>
            public void ReAcquireHandle()
            {
                // No-op
            }

            /// <summary>
            /// Read the specified object from SCS
            /// </summary>
            /// <typeparam name="T">The type of the instance</typeparam>
            /// <param name="keyRefAndVersion">The key of the object to read</param>
            /// <returns>The read object</returns>
            public DataReaderResult<T> Read<T>(KeyRefAndVersion keyRefAndVersion)
            {
                int version = 0;
                uint bufferLength = 0;
                uint outflags = 0;
                int keylen = 0;
                int result = UNUSED_SOSSLIB_ERRCODE;
                int readResult = UNUSED_SOSSLIB_ERRCODE;

                try
                {
                    // Two-step read: this call passes no buffer and returns the object length in
                    // bufferLength. GetReadData then copies the data into a buffer of that size.
                    result = Sosslib.ReadObjExtOpt(Handle, keyRefAndVersion.Key, keylen, IntPtr.Zero, ref bufferLength, 0, ref version, flags, ref outflags);
                    if (result > 0)
                    {
                        if ((outflags & (uint)FlagsStateServer.SOSSLIB_FLAG_KEYLEN) != 0)
                        {
                            keylen = result;
                        }
                        bool isOutdated = (outflags & (uint)FlagsStateServer.SOSSLIB_FLAG_VERSION_OUTDATED) != 0;
                        perfCounters.CountRead((int)bufferLength);
                        // An empty object needs no second call and is returned as a zero-length
                        // array.
                        if (bufferLength == 0)
                        {
                            return new DataReaderResult<T> { ReadResult = new ReadResult(StateServerResult.OK, new byte[0], version, isOutdated) };
                        }
                        byte[] objectData = new byte[bufferLength];
                        readResult = Sosslib.GetReadData(Handle, objectData, bufferLength);
                        if (readResult == 1)
                        {
                            return new DataReaderResult<T> { ReadResult = new ReadResult(StateServerResult.OK, objectData, version, isOutdated) };
                        }
                    }
                }
                catch (Exception)
                {
                    // The first call succeeded but its data was never fetched, so the data is
                    // flushed from the handle before the exception is rethrown.
                    if (result > 0 && readResult == UNUSED_SOSSLIB_ERRCODE)
                    {
                        Sosslib.FlushReadData(Handle);
                    }
                    throw;
                }

                // When the first call succeeded, the outcome of the data fetch decides which error
                // is reported.
                if (result > 0)
                {
                    result = readResult;
                }

                // These two codes become plain results only when the matching option is set. Any
                // other code, or these codes without the option, is returned as an exception in
                // the result rather than thrown.
                if (result == ObjectNotFoundException.Code)
                {
                    // special case: not found
                    if (options.HasFlag(ReadOptions.IgnoreNotFound))
                    {
                        return new DataReaderResult<T> { ReadResult = new ReadResult(StateServerResult.NotFound) };
                    }
                }
                else if (result == ObjectLockedException.Code)
                {
                    if (options.HasFlag(ReadOptions.ReturnLocked))
                    {
                        // This is the only result LockRetryReader retries, so retrying over a
                        // store read needs ReturnLocked.
                        return new DataReaderResult<T> { ReadResult = new ReadResult(StateServerResult.Locked) };
                    }
                }

                return new DataReaderResult<T> { Exception = StateServerException.GetException("read", result, keyRefAndVersion.Key.ToString()) };
            }
            #endregion // IObjectReader Members
        }

        /// <summary>
        /// An IObjectReader that does the actual work of talking to DataAccessor
        /// </summary>
        private class DataAccessorObjectReader : IDataReader, IStoreReader
        {
            #region Private Fields

            private ReadOptions options;

            #endregion // Private Fields

            #region Construction

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="options">The options to use when reading from the DataAccessor</param>
            public DataAccessorObjectReader(ReadOptions options)
            {
                // Caching is applied outside this reader by CacheableObjectReader, so UseCache is
                // removed from the options passed to the accessor.
                this.options = options & ~ReadOptions.UseCache;
            }

            #endregion // Construction

            #region IObjectReader Members

            /// <summary>
            /// Free up the resources used by the instance
            /// </summary>
            public void Dispose()
            {
            }

            /// <summary>
            /// Does nothing
            /// </summary>
            public void FreeHandle()
            {
                // No-op
            }

            /// <summary>
            /// Does nothing
            /// </summary>
            public void ReAcquireHandle()
            {
                // No-op
            }

            /// <summary>
            /// Read the specified object from DataAccessor
            /// </summary>
            /// <typeparam name="T">The type of the instance</typeparam>
            /// <param name="keyRefAndVersion">The key of the object to read</param>
            /// <returns>The read object</returns>
            public DataReaderResult<T> Read<T>(KeyRefAndVersion keyRefAndVersion)
            {
                using (DataAccessor accessor = DataAccessor.CreateDataAccessor(keyRefAndVersion.SskFromKeyRef))
                {
                    try
                    {
                        ReadResult result;
                        // The accessor returns an already deserialized object, so this path needs
                        // no DeserializingObjectReader. Any failure is returned in the result.
                        T obj = (T)accessor.ReadObject(options, out result);
                        return new DataReaderResult<T> { ReadResult = result, Target = obj };
                    }
                    catch (Exception ex)
                    {
                        return new DataReaderResult<T> { Exception = ex };
                    }
                }
            }

            #endregion // IObjectReader Members
        }
        #endregion // Private Classes

        #region Private Fields
        private readonly IDataReader _composite;

        #endregion // Private Fields

        #region Construction
      
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="options">The options to use when reading</param>
        /// <param name="mustReadUsingDataAccessor">True if cached DLLs and non-CLR-deserializable types
        /// should be handled by DataAccessor, false otherwise</param>
        /// <param name="deserializer">The deserializer to use for read objects</param>
        public DataReader(ReadOptions options, bool mustReadUsingDataAccessor, Deserializer deserializer)
        {
            IStoreReader storeObjectReader;
            IDataReader composite;
            // Chain order: the store reader, then the deserializer on the store path only, then
            // either lock retry or cache on the outside.
            if (mustReadUsingDataAccessor)
            {
                DataAccessorObjectReader objAccessor = new DataAccessorObjectReader(options);
                storeObjectReader = objAccessor;
                composite = objAccessor;
            }
            else
            {
                storeObjectReader = new StoreObjectReader(options);
                composite = new DeserializingObjectReader(storeObjectReader, deserializer);
            }

            // Lock takes precedence: a locking read never goes through the cache, even with
            // UseCache set.
            if (options.HasFlag(ReadOptions.Lock))
            {
                composite = new LockRetryReader(
                    composite,
                    storeObjectReader.FreeHandle,
                    storeObjectReader.ReAcquireHandle);
            }
            else if (options.HasFlag(ReadOptions.UseCache))
            {
                composite = new CacheableObjectReader(composite);
            }

            _composite = composite;
        }

        #endregion // Construction

        #region IObjectReader Members

        public DataReaderResult<T> Read<T>(KeyRefAndVersion keyRefAndVersion)
        {
            return _composite.Read<T>(keyRefAndVersion);
        }

        public DataReaderResult<T> Read<T>(SydavanObjKeyRef keyRef)
        {
            return Read<T>(new KeyRefAndVersion(keyRef));
        }

        /// <summary>
        /// Free up the resources used by the instance
        /// </summary>
        public void Dispose()
        {
            _composite.Dispose();
        }

        #endregion // IObjectReader Members
    }

    internal class NullDataReader : IDataReader
    {
        public DataReaderResult<T> Read<T>(KeyRefAndVersion keyRefAndVersion)
        {
            // Always reports OK with a null object and version 0.
            return new DataReaderResult<T>() { ReadResult = new ReadResult(StateServerResult.OK, (object)null, 0, 0, false) };
        }

        public void Dispose()
        {
        }
    }
}
