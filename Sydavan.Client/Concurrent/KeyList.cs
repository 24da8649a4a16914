/*
 * Fetches one partition's key list from the state server, indexes it, and groups its keys into
 * size-bounded chunk requests. Initialize reads the list, either directly or through a priority
 * task on the connection pool. It then parses the list header and each entry header into parallel
 * arrays indexed by entry position, with _keyOrder giving the order in which entries are chunked.
 * GetChunkRequests walks the entries in that order and packs key ids into KeyValueChunkRequest
 * objects, whose CreateRequest and FollowUpRequest write the request buffers. ReadKeys calls
 * Initialize for every partition in turn, so the arrays always describe the last partition read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.ExceptionServices;

namespace Sydavan.Client.Concurrent
{
    /// <summary>
    /// The per-entry arrays are valid only after Initialize has returned a non-null buffer, and
    /// each later call to Initialize overwrites them.
    /// </summary>
    internal class KeyList<TKey, TValue>
    {
        /// <summary>
        /// Server-side key id of each entry; these ids are what chunk requests carry.
        /// </summary>
        private int[] _keyIds;
        /// <summary>
        /// Stream position where each entry's key bytes begin, recorded just after that entry's
        /// header.
        /// </summary>
        protected int[] _keyOffsets;
        private int[] _valueLengths;
        private int[] _keyLengths;
        /// <summary>
        /// Order in which GetChunkRequests visits entries. Initialize sets it to the identity
        /// order, and it is protected so a subclass can reorder it.
        /// </summary>
        protected int[] _keyOrder;
        private int _partition;
        private int _numKeys;
        /// <summary>
        /// Largest key length plus value length over the entries parsed. It is reset to zero only
        /// when Initialize gets no list.
        /// </summary>
        private int _largestKeyValue;
        protected byte _operation;

        /// <summary>
        /// When set, the server is asked to leave key bytes out, so entries are header-only and
        /// ReadKeys refuses to run.
        /// </summary>
        protected bool _omitKeys;
        protected bool _useMemoryMappedFile;
        private ChunkBuffer _memoryMappedFile;

        public KeyList(byte operation, bool omitKeys, bool useMemoryMappedFile, ChunkBuffer memoryMappedFile)
        {
            _operation = operation;
            _omitKeys = omitKeys;
            _useMemoryMappedFile = useMemoryMappedFile;
            _memoryMappedFile = memoryMappedFile;
        }

        /// <summary>
        /// Defaults to reading through the connection pool's priority scheduling.
        /// </summary>
        public virtual ChunkBuffer Initialize(int partitionNumber, uint appId)
        {
            return Initialize (partitionNumber, appId, true);
        }

        /// <summary>
        /// Returns the raw key-list buffer, or null when the partition has no list, in which case
        /// the key count becomes zero.
        /// </summary>
        public ChunkBuffer Initialize(int partitionNumber, uint appId, bool useThreadPool)
        {
            this._partition = partitionNumber;

            ChunkBuffer readInto = _useMemoryMappedFile ? _memoryMappedFile : null;
            if (readInto != null && readInto.Buffer != null)
            {
                readInto.Buffer.SetLength(readInto.Buffer.Capacity);  //Update the internal length counter based on our cached capacity
                readInto.Buffer.Position = 0;
            }

            ChunkBuffer buf = new ChunkBuffer();

            if (!useThreadPool){
                buf = ReadKeyList(partitionNumber, appId, readInto);
            } else {
                try {
                    // The read runs as a task handed to the pool's priority path. Wait and Result
                    // surface any failure as an AggregateException.
                    Task<ChunkBuffer> priorityTask = ServerConnectionPool.GetInstance().SchedulePriorityLocalOperation<ChunkBuffer>("KeyList", Task.Factory.StartNew(() => { return ReadKeyList(partitionNumber, appId, readInto); }));

                    priorityTask.Wait();
                    buf = priorityTask.Result;
                } catch(AggregateException e) {
                    Exception rootException = e;
                    // Nested AggregateExceptions are unwrapped down to the first non-aggregate
                    // cause, which is then attached to the KeyListException.
                    while (rootException is AggregateException) {
                        rootException = rootException.InnerException;
                    }
                    throw new KeyListException(String.Format("Error occurred while reading the list of keys. {0}", "Look at the embedded exceptions for important details."), rootException);
                }
            }

            // ReadKeyList returns null when the node does not own the partition or no bytes came
            // back.
            if (buf == null)
            {
                this._numKeys = 0;
                this._largestKeyValue = 0;
                return null;
            }
            MemoryStream keylist = buf.Buffer;

            //Read HSV_KVLIST_HDR
            Structures.HSV_KVLIST_HDR h_kvlist_hdr = new Structures.HSV_KVLIST_HDR();
            Structures.read_HSV_KVLIST_HDR(keylist, h_kvlist_hdr);
            this._numKeys = h_kvlist_hdr.nkeys;
            int maxValueLength = h_kvlist_hdr.vallen;
            // A positive vallen in the list header means every value has that length, so entries
            // use the fixed-value header, which carries no per-entry value length.
            bool hasFixedValues = maxValueLength > 0;

            this._keyIds = new int[_numKeys];
            this._keyOffsets = new int[_numKeys];
            this._keyLengths = new int[_numKeys];
            this._valueLengths = new int[_numKeys];
            this._keyOrder = new int[_numKeys];

            Structures.HSV_KVAL_HDR h_kval_hdr = new Structures.HSV_KVAL_HDR();
            Structures.HSV_KVAL_FIXEDVAL_HDR h_kval_fixed_hdr = new Structures.HSV_KVAL_FIXEDVAL_HDR();

            for (int i = 0; i < _numKeys; i++)
            {
                if (hasFixedValues)
                {
                    Structures.read_HSV_KVAL_FIXEDVAL_HDR(keylist, h_kval_fixed_hdr);
                    this._keyIds[i] = h_kval_fixed_hdr.key_id;
                    this._keyLengths[i] = h_kval_fixed_hdr.keylen;
                    this._valueLengths[i] = maxValueLength;
                }
                else
                {
                    Structures.read_HSV_KVAL_HDR(keylist, h_kval_hdr);
                    this._keyIds[i] = h_kval_hdr.key_id;
                    this._keyLengths[i] = h_kval_hdr.keylen;
                    this._valueLengths[i] = h_kval_hdr.vallen;
                }
                // Taken after the entry header is read, so it points at the first key byte.
                this._keyOffsets[i] = (int)keylist.Position;
                this._keyOrder[i] = i;

                // Value bytes are never skipped, so the list holds headers and key bytes only. Key
                // bytes are present only when keys were not omitted.
                if (!_omitKeys)
                {
                    keylist.Position = keylist.Position + this._keyLengths[i];
                }

                // For example, keylen 10 and vallen 20 give 30, which replaces _largestKeyValue if
                // it is larger.
                int keyValueSize = this._keyLengths[i] + this._valueLengths[i];
                this._largestKeyValue = (keyValueSize > this._largestKeyValue) ? keyValueSize : this._largestKeyValue;
            }

            // Every byte must be consumed. Leftover data means the counts and lengths in the
            // headers disagree with the buffer.
            if (keylist.Position != keylist.Length)
            {
                throw new KeyListException(String.Format("There is more data in the key list to be read, after all keys were read - buffer's position: {0}, buffer's length: {1}, key's length: {2}", keylist.Position, keylist.Length, h_kval_hdr.keylen));
            }

            return buf;
        }

        /// <summary>
        /// The request is just a list header carrying the omit-keys flag, with all other fields
        /// zero, sent to the partition's key-list key for this operation.
        /// </summary>
        protected ChunkBuffer ReadKeyList(int partitionNumber, uint appId, ChunkBuffer readInto)
        {
            MemoryStream request = new MemoryStream(Structures.sizeof_HSV_KVLIST_HDR);
            Structures.write_HSV_KVLIST_HDR(request, _omitKeys?NamedMapConstants.KVL_FLAG_OMIT_KEYS:(byte)0x00, 0, 0, 0);

            var keyListKey = NamedMapServerTransport<TKey, TValue>.GetStateServerKey(appId, partitionNumber, _operation, true);

            var accessor = new NamedMapDataAccessor();
            int bytesRead;
            var readResult = accessor.ReadData(keyListKey, request.GetBuffer(), (int)request.Length, out bytesRead);

            if (readResult.Status != StateServerResult.NodeNotOwned && readResult.Bytes != null)
            {
                return new ChunkBuffer(new MemoryStream(readResult.Bytes));
            }
            return null;
        }

        /// <summary>
        /// Greedy packing. Each entry costs its key length, its value length and one HSV_KVAL_HDR,
        /// and each chunk starts at the size of the buffer header. For example, with a 16-byte
        /// buffer header, entries costing 40, 40 and 90, and a target of 100: the first two fit
        /// (96), the third would reach 186, so [1,2] is emitted. The third alone needs 106, which
        /// is over 100, so it becomes a partial chunk of 100, or a single grown chunk of 106 when
        /// partial chunks are off.
        /// </summary>
        public IList<KeyValueChunkRequest> GetChunkRequests(int targetChunkSize, bool makePartialChunks)
        {
            IList<KeyValueChunkRequest> chunkReqs = new List<KeyValueChunkRequest>();

            int keyValueSize;
            int chunkSize = Structures.sizeof_HSV_BUF_HDR;
            IList<int> keyIdList = new List<int>();

            for (int keyCounter = 0; keyCounter < _numKeys;)
            {
                int nextKeyIndex = _keyOrder[keyCounter];
                keyValueSize = _valueLengths[nextKeyIndex] + _keyLengths[nextKeyIndex] + Structures.sizeof_HSV_KVAL_HDR;
                if (keyValueSize + chunkSize > targetChunkSize)
                {
                    // When a non-empty chunk is flushed, keyCounter does not advance, so the same
                    // key is retried against an empty chunk on the next pass.
                    if (keyIdList.Count > 0)
                    {
                        // Chunk is full; instantiate it
                        chunkReqs.Add(new KeyValueChunkRequest(_partition, new List<int>(keyIdList), _useMemoryMappedFile ? targetChunkSize : chunkSize, false));
                        Logger.LogInfo(String.Format("[KeyList.GetChunkRequests (1)] _numKeys: {0}, (keyValueSize + chunkSize): ({1} + {2}), targetChunkSize: {3}, keyCounter: {4}, keyIdList.Count: {5}", _numKeys, keyValueSize, chunkSize, targetChunkSize, keyCounter, keyIdList.Count), false);
                    }
                    else
                    {
                        // A single key
                        if (makePartialChunks)
                        {
                            // Large amount of data, but we want to do partial request
                            chunkReqs.Add(new KeyValueChunkRequest(_partition, new List<int>() { _keyIds[nextKeyIndex] }, targetChunkSize, true));
                            Logger.LogInfo(String.Format("[KeyList.GetChunkRequests (2)] _numKeys: {0}, keyValueSize: {1}, targetChunkSize: {2}, keyCounter: {3}, _keyIds.Count: {4}, nextKeyIndex: {5}", _numKeys, keyValueSize, targetChunkSize, keyCounter, _keyIds.Length, nextKeyIndex), false);
                        }
                        else
                        {
                            // Large amount of data, but we're allowed to make it grow
                            chunkReqs.Add(new KeyValueChunkRequest(_partition, new List<int>() { _keyIds[nextKeyIndex] }, keyValueSize + chunkSize, false));
                            Logger.LogInfo(String.Format("[KeyList.GetChunkRequests (3)] _numKeys: {0}, keyValueSize: {1}, targetChunkSize: {2}, keyCounter: {3}, _keyIds.Count: {4}, nextKeyIndex: {5}", _numKeys, keyValueSize, targetChunkSize, keyCounter, _keyIds.Length, nextKeyIndex), false);
                        }
                        // Only the single-key cases advance the counter here, because an oversized
                        // key always leaves in a chunk of its own.
                        keyCounter++;
                    }

                    // Every flush starts the next chunk from the bare buffer header.
                    chunkSize = Structures.sizeof_HSV_BUF_HDR;
                    keyIdList.Clear();
                }
                else
                {
                    keyIdList.Add(_keyIds[nextKeyIndex]);
                    chunkSize += keyValueSize;
                    keyCounter++;
                }
            }

            // Flushes the last group, which never crossed the target size.
            if (keyIdList.Count > 0)
            {
                chunkReqs.Add(new KeyValueChunkRequest(_partition, new List<int>(keyIdList), _useMemoryMappedFile ? targetChunkSize : chunkSize, false));
            }

            // Assert we have the expected number of keys
            int numKeysChunked = 0;
            // Each entry must land in exactly one request; the sum of key ids across requests is
            // compared with _numKeys.
            foreach (KeyValueChunkRequest request in chunkReqs)
            {
                numKeysChunked += request.GetKeyIDs.Count;
            }

            if (numKeysChunked != _numKeys)
            {
                Logger.LogError(String.Format("[KeyList.GetChunkRequests] Number of keys in the chunk does not match the total number of keys. _numKeys: {0}, chunkedKeys: {1}, targetChunkSize: {2}, keyCounter: {3}, keyIdList.Count: {4}, chunkSize: {5}", _numKeys, numKeysChunked, targetChunkSize, _numKeys, keyIdList.Count, chunkSize), false);
                throw new KeyListException("Number of keys in the chunk does not match the total number of keys.");
            }

            return chunkReqs;
        }

        public int GetNumberOfKeys()
        {
            return _numKeys;
        }

        /// <summary>
        /// Walks partitions 0 to PART_DEF_MAXPART - 1, calling Initialize on each, and skips
        /// partitions with no list. Each key is deserialized from its recorded offset. Equal keys
        /// from different partitions collapse into one entry of the HashSet.
        /// </summary>
        public HashSet<TKey> ReadKeys(uint appId, CustomSerializer<TKey> customSerializer)
        {
            if (_omitKeys)
            {
                throw new KeyListException("Unable to read keys when the KeyList class is created with the omitKeys constructor's parameter being set to true.");
            }

            HashSet<TKey> keysList = new HashSet<TKey>();

            // Get key-list from each partition
            for (int part = 0; part < NamedMapConstants.PART_DEF_MAXPART; part++)
            {
                ChunkBuffer keyListBuffer = Initialize(part, appId);

                if (keyListBuffer == null || keyListBuffer.Buffer == null)
                {
                    continue;
                }
                MemoryStream keyListStream = keyListBuffer.Buffer;

                ByteBufferInputStream byteBufferInputStream = new ByteBufferInputStream(keyListStream);

                // Loop through all entries in key-list stream

                for (int keyIndex = 0; keyIndex < _numKeys; keyIndex++)
                {
                    TKey key;
                    try {
                        // Seeking to the recorded offset lets each key be read on its own, with
                        // the headers between keys left unread.
                        byteBufferInputStream.InnerMemoryStream.Position = _keyOffsets[keyIndex];

                        key = customSerializer.Deserialize(byteBufferInputStream.InnerMemoryStream);
                    } catch (SerializationException e) {
                        throw new StateServerException(null /*we don't have a reference to the name map name in here*/
                                , (int)SYDAVANErrorCode.SERIALIZATION_ERROR
                                , null
                                , String.Format("An error occurred while deserializing a key. Number of keys: {0}, position in stream: {1}", _numKeys, byteBufferInputStream.InnerMemoryStream.Position)
                                , e);
                    } catch (ArgumentNullException e) {
                        throw new StateServerException(null /*we don't have a reference to the name map name in here*/
                                , (int)SYDAVANErrorCode.SERIALIZATION_ERROR
                                , null
                                , String.Format("Cannot deserialize a key, the stream was null. Number of keys: {0}", _numKeys)
                                , e);
                    } catch (Exception e) {
                        throw new StateServerException(null /*we don't have a reference to the name map name in here*/
                                , (int)SYDAVANErrorCode.SERIALIZATION_ERROR
                                , null
                                , String.Format("Cannot deserialize a key. Number of keys: {0}, position in stream: {1}", _numKeys, byteBufferInputStream.InnerMemoryStream.Position)
                                , e);
                    }

                    // The serializer must consume exactly the key length given in the entry
                    // header.
                    if ((keyListStream.Position - _keyOffsets[keyIndex]) != _keyLengths[keyIndex])
                    {
                        throw new KeyListException("Unable to deserialize key, the key's length is incorrect");
                    }
                    keysList.Add(key);
                }

                // Each partition's buffer is released once all of its keys are read, before the
                // next partition is fetched.
                keyListBuffer.Release();
            }

            return keysList;
        }

        /// <summary>
        /// One read request: a partition, the key ids to fetch, the buffer size to ask for, and
        /// whether it is a partial read of a single key.
        /// </summary>
        internal class KeyValueChunkRequest
        {
            int partition;
            List<int> keyIds;
            int chunkSize;
            bool partial;

            public KeyValueChunkRequest(int partition, List<int> keyIds, int chunkSize, bool partial)
            {
                this.partition = partition;
                this.keyIds = keyIds;
                this.chunkSize = chunkSize;
                this.partial = partial;
            }

            /// <summary>
            /// Writes a buffer header with the key count, the chunk size and a cookie of -1,
            /// followed by each key id as an int. The capacity is 4 bytes per id plus the header.
            /// </summary>
            public MemoryStream CreateRequest()
            {
                MemoryStream ms = new MemoryStream(keyIds.Count * 4 + Structures.sizeof_HSV_BUF_HDR);
                int cookie = -1;

                Structures.write_HSV_BUF_HDR(ms, 0, keyIds.Count, chunkSize, cookie);
                foreach (int keyId in keyIds)
                {
                    Structures.putInt(ms, keyId);
                }

                return ms;
            }

            /// <summary>
            /// Rewrites requestBuffer in place for the next piece of one oversized key. The buffer
            /// is truncated to a header plus one int, and the header carries the caller's cookie
            /// and new target size. This is allowed only for a partial request with exactly one
            /// key.
            /// </summary>
            public void FollowUpRequest(MemoryStream requestBuffer, int cookie, int targetSize)
            {
                if (!partial || keyIds.Count != 1)
                {
                    throw new KeyListException("Unable to create the follow-up request on a non-partial chunk.");
                }

                Logger.LogInfo(String.Format("[KeyValueChunkRequest.FollowUpRequest] cookie: {0}, targetSize: {1}, keyIds.Count: {2}", cookie, targetSize, keyIds.Count), false);

                requestBuffer.SetLength(Structures.sizeof_HSV_BUF_HDR + 4);
                requestBuffer.Seek(0, SeekOrigin.Begin);

                Structures.write_HSV_BUF_HDR(requestBuffer, 0,
                        1 /*just get one key-value-pair.*/, targetSize /*to accommodate the request*/, cookie);

                Structures.putInt(requestBuffer, keyIds.ElementAt(0) /*in the followup chunk, we only ever request 1 key*/);
            }

            public bool IsPartial()
            {
                return partial;
            }

            public int GetChunkSize()
            {
                return chunkSize;
            }

            public int GetPartition()
            {
                return partition;
            }

            public List<int> GetKeyIDs
            {
                get { return keyIds; }
            }
        }
    }
}
