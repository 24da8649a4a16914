/*
 * Sends single put, delete and get requests for a partitioned named map to a state server and
 * parses the replies, with helpers for byte serialization and key-only query results. Each request
 * is built in a per-thread buffer: room is left for a header, the serialized key and value are
 * written, and the header is written back once the sizes are known. Keys are hashed into one of
 * 1024 partitions. That partition and an operation code form the StateServerKey a request is sent
 * under. Put-type calls go through GeneralPutCall, WriteKeyValue and WriteChunkOut, while Get
 * builds a key-only request with InitializeGetRequestBuffer. Query results come back as a byte
 * array of keys, each with an optional 4-byte length before it, written by QueryOperation and read
 * back by NamedMapQueryResults.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;
using System.Runtime.Serialization;
using Sydavan.Client.Common.StateServer;
using Sydavan.Dotnet.Interop;

namespace Sydavan.Client.Concurrent
{
    /// <summary>
    /// Protocol values used by the named map transport.
    /// </summary>
    internal static class NamedMapTransportConstants {
        /// <summary>
        /// Error code put into every StateServerException thrown in this file.
        /// </summary>
        public const int UnknownError = -115;
        /// <summary>
        /// Compared with the return code of a put-type request. On a match, PutWithVersion, Insert
        /// and Update return null and Delete(key, version) returns false.
        /// </summary>
        public const int VersionFailed = 16777215;
        /// <summary>
        /// Compared with the key id in a Get reply to detect a missing key. It has the same value
        /// as VersionFailed but is checked against a different field.
        /// </summary>
        public const int NotFound = 16777215;
        /// <summary>
        /// WriteChunkOut keeps resending a chunk while the server answers with this code.
        /// </summary>
        public const int ChunkRetry = 16777214;
        /// <summary>
        /// Operation code combined into the StateServerKey of every put-type request.
        /// </summary>
        public const int MapPutOperation = 170;
        /// <summary>
        /// Operation code combined into the StateServerKey of Get and Size requests.
        /// </summary>
        public const int MapGetOperation = 171;
        /// <summary>
        /// Number of partitions that keys are hashed into, and the number of partitions Size
        /// visits.
        /// </summary>
        public const int PartitionCount = 1024;
        /// <summary>
        /// Starting capacity of each thread's request buffer.
        /// </summary>
        public const int RequestBufferSize = 131072;
        /// <summary>
        /// Block size used in GeneralPutCall to round an entry's byte length up to whole blocks.
        /// </summary>
        public const int ChunkBlockSize = 128;
        /// <summary>
        /// Lower bound on the block count that WriteChunkOut reports, however small the entry is.
        /// </summary>
        public const int MinChunkBlocks = 950;
        /// <summary>
        /// Bytes counted per block when WriteChunkOut works out the size it reports to the server.
        /// </summary>
        public const int BlockOffsetEntrySize = 136;
        /// <summary>
        /// Maximum number of sends in WriteChunkOut before it throws.
        /// </summary>
        public const int MaxChunkWriteAttempts = 100;
        /// <summary>
        /// Starting capacity of the stream that ObjectArray serializes into.
        /// </summary>
        public const int SerializingStreamCapacity = 1024;
    }

    /// <summary>
    /// Transport for one map, addressed by an application id, with a fixed key serializer and value
    /// serializer. Request buffers are per thread, so calls from different threads never share
    /// request bytes.
    /// </summary>
    internal class NamedMapServerTransport<TKey, TValue> : IDisposable {
        private bool _disposed = false;
        /// <summary>
        /// Creates one MemoryStream-backed output per thread on first use, with a starting capacity
        /// of 128 KiB. Every request resets it before writing.
        /// </summary>
        private ThreadLocal<BufferDataOutputStream> threadLocalRequestBufferStream =
            new ThreadLocal<BufferDataOutputStream>(() => BufferDataOutputStream.WrapWithOutput(new MemoryStream(NamedMapTransportConstants.RequestBufferSize), true));

        private CustomSerializer<TValue> _valueSerializer;
        private CustomSerializer<TKey> _keySerializer;

        /// <summary>
        /// Application id that, together with the partition and the operation code, addresses every
        /// request this transport sends.
        /// </summary>
        private uint _appId;
        /// <summary>
        /// True when the value serializer reports a positive size. In that case values are sent
        /// without a per-entry length and must serialize to exactly _valueLength bytes.
        /// </summary>
        private bool _fixedValueLength;
        private int _valueLength;

        /// <summary>
        /// Read for each put in WriteChunkOut: NoReplicas adds the no-replicas put flag. The
        /// constructor sets UseReplicas.
        /// </summary>
        public AvailabilityMode AvailabilityMode {
            get; set;
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the explicit Dispose path frees the thread-local buffers. A second call returns
        /// early.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if(_disposed) {
                return;
            }

            if(disposing) {
                threadLocalRequestBufferStream.Dispose();
            }

            _disposed = true;            
        }

        /// <summary>
        /// The value serializer's GetSize decides the value mode. A positive size, for example 8,
        /// sets fixed-length mode with _valueLength 8. Zero or less selects variable-length values
        /// with _valueLength 0.
        /// </summary>
        public NamedMapServerTransport(uint appId, CustomSerializer<TKey> keySerializer, CustomSerializer<TValue> valueSerializer) {
            _appId = appId;
            if(keySerializer != null)
                _keySerializer = keySerializer;
            if(valueSerializer != null)
                _valueSerializer = valueSerializer;

            // fixed value length for primitive types
            if(valueSerializer.GetSize() > 0) {
                _fixedValueLength = true;
                _valueLength = valueSerializer.GetSize();
            } else {
                _fixedValueLength = false;
                _valueLength = 0;
            }
            this.AvailabilityMode = AvailabilityMode.UseReplicas;
        }

        /// <summary>
        /// Builds a key-value list holding one entry and sends it as a put chunk, returning the
        /// server's return code. When keyPreserialized is null, key must be a TKey because it is
        /// cast. A null value writes only the key, which the delete calls depend on.
        /// </summary>
        int GeneralPutCall(Object key, byte[] keyPreserialized, Object value, int version, byte flags) {
            BufferDataOutputStream dataOutput = threadLocalRequestBufferStream.Value;
            dataOutput.Reset();
            MemoryStream memoryStream = dataOutput.Buffer;
            int originalStreamPosition = (int)memoryStream.Position; // beginning of the buffer
            memoryStream.Position = originalStreamPosition + HsvProtocol.Structures.sizeof_HSV_KVLIST_HDR; // leave room for the list header

            int keyListStartPos = (int)memoryStream.Position;

            byte[] keySerializedBytes = null;
            int partition = 0;

            // Preserialized bytes skip the key serializer but are partitioned by the same byte
            // hash. They must equal the serializer's output for a later Get to reach the same
            // partition.
            if(keyPreserialized == null) {
                keySerializedBytes = SerializeKeyAndGetPartition((TKey)key, _keySerializer, true, NamedMapTransportConstants.PartitionCount, out partition);
            } else {
                keySerializedBytes = keyPreserialized;
                partition = GetPartition(keyPreserialized, NamedMapTransportConstants.PartitionCount);
            }

            WriteKeyValue(dataOutput, key, keySerializedBytes, _keySerializer, value, _valueSerializer, version, _fixedValueLength, _valueLength);

            memoryStream = dataOutput.Buffer;
            // keyListStartPos now holds the byte length of the entry written after the list
            // header.
            keyListStartPos = (int)memoryStream.Position - keyListStartPos;

            // Rounds the entry length plus 4 up to whole 128-byte blocks. For example, a 300-byte
            // entry gives 304 / 128 = 2.375, so 3 blocks.
            var numBlocks = (int)Math.Ceiling((keyListStartPos + 4) / (double)NamedMapTransportConstants.ChunkBlockSize);

            // Sets the length to the end of this entry before rewinding, so the chunk that
            // WriteChunkOut copies ends exactly at this entry, whatever the reused buffer held
            // beyond it.
            memoryStream.SetLength(memoryStream.Position);
            memoryStream.Position = originalStreamPosition; // resetting original stream position       

            // Fixed-length maps set the fixed-value-size flag and pass _valueLength in the list
            // header. Other maps pass 0.
            if(_fixedValueLength)
                flags |= (byte)HsvProtocol.Structures._hsv_kvlist_flags.NCSKVLIST_FIXED_VALUE_SIZE;
            // The list header goes last, into the space left at the start, with an entry count of
            // 1.
            HsvProtocol.Structures.write_HSV_KVLIST_HDR(memoryStream, flags, NamedMapConstants.HASHTABLE_SIZE, 1, _fixedValueLength ? _valueLength : 0);

            StateServerKey serverKey = GetStateServerKey(_appId, partition, NamedMapTransportConstants.MapPutOperation, true);            

            // The block count from above feeds the size that WriteChunkOut reports for this chunk.
            return WriteChunkOut(serverKey, memoryStream, numberOfEntries: 1, numberOfBlocks: numBlocks, availabilityMode: this.AvailabilityMode);            
        }

        /// <summary>
        /// Writes with a caller-supplied version. Returns null on the version-failed code;
        /// otherwise the return code becomes the result's version.
        /// </summary>
        public ObjectWithVersionAndTimeStamp<TValue> PutWithVersion(TKey key, TValue value, int version) {
            int returnCode = GeneralPutCall(key, null, value, version, (byte)HsvProtocol.Structures._hsv_kvlist_flags.NCSKVLIST_AVOID_VERSION_COMPARISON);
            if(returnCode == NamedMapTransportConstants.VersionFailed) { // NCSKV_VER_FAILED
                return null; // version set failed
            }

            return new ObjectWithVersionAndTimeStamp<TValue>(returnCode, value);
        }

        /// <summary>
        /// Writes with HSV_NULL_VERNO and does not check for the version-failed code. key must be a
        /// TKey, or the cast in GeneralPutCall throws.
        /// </summary>
        public ObjectWithVersionAndTimeStamp<TValue> Put(object key, TValue value) {
            int version = GeneralPutCall(key, null, value, NamedMapConstants.HSV_NULL_VERNO, (byte)HsvProtocol.Structures._hsv_kvlist_flags.NCSKVLIST_AVOID_VERSION_COMPARISON);
            return new ObjectWithVersionAndTimeStamp<TValue>(version, value);
        }

        /// <summary>
        /// Same as Put(object) but with a key that is already serialized. The partition rule in
        /// GeneralPutCall applies.
        /// </summary>
        public ObjectWithVersionAndTimeStamp<TValue> Put(byte[] keyBytes, TValue value) {
            int version = GeneralPutCall(null, keyBytes, value, NamedMapConstants.HSV_NULL_VERNO, (byte)HsvProtocol.Structures._hsv_kvlist_flags.NCSKVLIST_AVOID_VERSION_COMPARISON);
            return new ObjectWithVersionAndTimeStamp<TValue>(version, value);
        }

        /// <summary>
        /// Passes HSV_NEW_VERNO as the version and returns null when the server answers with the
        /// version-failed code.
        /// </summary>
        public ObjectWithVersionAndTimeStamp<TValue> Insert(TKey key, TValue value) {
            int returnCode = GeneralPutCall(key, null, value, NamedMapConstants.HSV_NEW_VERNO, (byte)HsvProtocol.Structures._hsv_kvlist_flags.NCSKVLIST_AVOID_VERSION_COMPARISON);
            if(returnCode == NamedMapTransportConstants.VersionFailed) { // NCSKV_VER_FAILED
                return null; // version set failed
            }

            return new ObjectWithVersionAndTimeStamp<TValue>(returnCode, value);
        }

        /// <summary>
        /// Passes HSV_ANY_VERNO as the version and returns null on the version-failed code.
        /// </summary>
        public ObjectWithVersionAndTimeStamp<TValue> Update(TKey key, TValue value) {
            int returnCode = GeneralPutCall(key, null, value, NamedMapConstants.HSV_ANY_VERNO, (byte)HsvProtocol.Structures._hsv_kvlist_flags.NCSKVLIST_AVOID_VERSION_COMPARISON);
            if(returnCode == NamedMapTransportConstants.VersionFailed) { // NCSKV_VER_FAILED
                return null; // version set failed
            }

            return new ObjectWithVersionAndTimeStamp<TValue>(returnCode, value);
        }

        /// <summary>
        /// Sends the key with no value and adds the AVOID_UPDATE flag. Returns true unless the
        /// server answers with the version-failed code.
        /// </summary>
        public bool Delete(TKey key, int version) {
            int returnCode = GeneralPutCall(key, null, null, version, (byte)(HsvProtocol.Structures._hsv_kvlist_flags.NCSKVLIST_AVOID_VERSION_COMPARISON | HsvProtocol.Structures._hsv_kvlist_flags.NCSKVLIST_AVOID_UPDATE));
            return returnCode != NamedMapTransportConstants.VersionFailed; // NCSKV_VER_FAILED
        }
        /// <summary>
        /// Delete with HSV_NULL_VERNO whose return code is ignored.
        /// </summary>
        public void Delete(TKey key) {
            GeneralPutCall(key, null, null, NamedMapConstants.HSV_NULL_VERNO, (byte)(HsvProtocol.Structures._hsv_kvlist_flags.NCSKVLIST_AVOID_VERSION_COMPARISON | HsvProtocol.Structures._hsv_kvlist_flags.NCSKVLIST_AVOID_UPDATE));
        }

        /// <summary>
        /// Serializes the key to pick the partition and sends a key-only request to that
        /// partition's get key. It then parses the reply header, the key bytes and the value.
        /// Returns null on a failed read, an empty reply, a zero value size or the not-found key
        /// id.
        /// </summary>
        public ObjectWithVersionAndTimeStamp<TValue> Get(object key) {
            int partition = 0;

            byte[] keySerializedBytes = SerializeKeyAndGetPartition((TKey)key, _keySerializer, true, NamedMapTransportConstants.PartitionCount, out partition);

            StateServerKey serverKey = GetStateServerKey(_appId, partition, NamedMapTransportConstants.MapGetOperation, true);

            BufferDataOutputStream dataOutput = threadLocalRequestBufferStream.Value;
            dataOutput.Reset();

            InitializeGetRequestBuffer(dataOutput, key, keySerializedBytes, _keySerializer, _fixedValueLength);

            // write buffer to server
            int returnCode = 0;
            NamedMapDataAccessor clientData = new NamedMapDataAccessor();
            // The request length comes from the stream length, which InitializeGetRequestBuffer
            // cut to header plus key. GetBuffer's array can be longer than that.
            ReadResult readStatus = clientData.ReadData(serverKey, dataOutput.Buffer.GetBuffer(), (int)dataOutput.BaseStream.Length, out returnCode);
            if(readStatus.Status == StateServerResult.FAILURE || (readStatus.Bytes != null && readStatus.Bytes.Length == 0))
                return null;

            // read from response buffer            
            MemoryStream responseMemoryStream = new MemoryStream(readStatus.Bytes);
            responseMemoryStream.Position = 0;

            int keySizeReceived, keyIdReceived, valSizeReceived;
            // The fixed-value header carries no value length, so the configured _valueLength is
            // used instead.
            if(_fixedValueLength) {
                HsvProtocol.Structures.HSV_KVAL_FIXEDVAL_HDR kvalHdr = new HsvProtocol.Structures.HSV_KVAL_FIXEDVAL_HDR();
                HsvProtocol.Structures.read_HSV_KVAL_FIXEDVAL_HDR(responseMemoryStream, kvalHdr);
                keySizeReceived = kvalHdr.keylen;
                keyIdReceived = kvalHdr.key_id;
                valSizeReceived = _valueLength;
            } else {
                HsvProtocol.Structures.HSV_KVAL_HDR kvalHdr = new HsvProtocol.Structures.HSV_KVAL_HDR();
                HsvProtocol.Structures.read_HSV_KVAL_HDR(responseMemoryStream, kvalHdr);
                keySizeReceived = kvalHdr.keylen;
                keyIdReceived = kvalHdr.key_id;
                valSizeReceived = kvalHdr.vallen;
            }

            if(valSizeReceived == 0 || keyIdReceived == NamedMapTransportConstants.NotFound) // NCSKV_NOT_FOUND
                return null;

            // read value from the rest of the stream
            responseMemoryStream.Position = (_fixedValueLength ? HsvProtocol.Structures.sizeof_HSV_KVAL_FIXEDVAL_HDR : HsvProtocol.Structures.sizeof_HSV_KVAL_HDR) + keySizeReceived;
            ByteBufferInputStream valueMemoryStream = new ByteBufferInputStream(responseMemoryStream);
            Object data;

            // Any deserialization failure is wrapped in a StateServerException with UnknownError.
            // The more specific catches only change the message.
            try {
                data = _valueSerializer.Deserialize(valueMemoryStream.InnerMemoryStream);
            } catch(SerializationException ex) {
                throw new StateServerException(null, NamedMapTransportConstants.UnknownError, null,
                    "An error occurred while deserializing TValue", ex);
            } catch(ArgumentNullException argNullEx) {
                throw new StateServerException(null, NamedMapTransportConstants.UnknownError, null,
                    "Cannot deserialize TValue, the stream was null", argNullEx);
            } catch(Exception ex) {
                throw new StateServerException(null, NamedMapTransportConstants.UnknownError, null,
                    "Cannot deserialize TValue", ex);
            }
            // The reply's key id is returned as the version of the value.
            return new ObjectWithVersionAndTimeStamp<TValue>(keyIdReceived, ((TValue)data));
        }

        /// <summary>
        /// Counts entries by sending a key-less get request to each of the 1024 partitions. It adds
        /// the 32-bit integer at the start of each successful, non-empty reply. Failed or empty
        /// partitions add nothing.
        /// </summary>
        public int Size() {
            int size = 0;

            // Uses its own stream rather than the thread-local buffer, and disposes it at the end.
            MemoryStream memoryStream = new MemoryStream(HsvProtocol.Structures.sizeof_HSV_KVAL_HDR);
            BufferDataOutputStream dataOutput = BufferDataOutputStream.WrapWithOutput(memoryStream, false);
            for(int i = 0; i < NamedMapTransportConstants.PartitionCount; ++i) {
                dataOutput.Reset();
                var key = GetStateServerKey(_appId, i, NamedMapTransportConstants.MapGetOperation, true);
                // With a null key the request is only a header with key length 0.
                InitializeGetRequestBuffer(dataOutput, null, null, _keySerializer, _fixedValueLength);

                int returnCode = 0;
                NamedMapDataAccessor clientData = new NamedMapDataAccessor();
                ReadResult readStatus = clientData.ReadData(key, dataOutput.Buffer.GetBuffer(), (int)dataOutput.BaseStream.Length, out returnCode);
                if(readStatus.Status == StateServerResult.SUCCESS && readStatus.Bytes != null && readStatus.Bytes.Length != 0)
                    size += BitConverter.ToInt32(readStatus.Bytes, 0);
            }

            memoryStream.Dispose();

            return size;
        }

        /// <summary>
        /// Delegates to DataAccessor.ClearObjects with this transport's application id.
        /// </summary>
        public void Clear() {
            DataAccessor.ClearObjects(_appId);
        }

        /// <summary>
        /// The loader shares this transport, its application id and both serializers.
        /// </summary>
        public BulkLoader<TKey, TValue> CreateBulkLoader() {
            return new BulkLoaderImpl<TKey, TValue>(_appId, this, _keySerializer, _valueSerializer);
        }
        
        /// <summary>
        /// Partitions any key by its hash code. The remainder lies in -1023..1023 before Math.Abs,
        /// so int.MinValue can never reach Math.Abs. For example, a hash of -2050 gives -2 and then
        /// partition 2. The request paths use the byte hash instead, so the two can differ for the
        /// same key.
        /// </summary>
        public static int GetPartition(object key) {
            return Math.Abs(key.GetHashCode() % NamedMapTransportConstants.PartitionCount);
        }

        /// <summary>
        /// Partition used by every request path: the hash of the serialized key bytes modulo
        /// numPartitions.
        /// </summary>
        public static int GetPartition(byte[] keySerializedBytes, int numPartitions) {            
            return (int)(Hash.GetHash(keySerializedBytes) % numPartitions);
        }

        /// <summary>
        /// Sends one serialized key-value list, resending while the server returns ChunkRetry, up
        /// to 100 sends. Throws if the last send still got ChunkRetry. Any other code is returned
        /// to the caller.
        /// </summary>
        public static int WriteChunkOut(StateServerKey key, MemoryStream chunk, int numberOfEntries, int numberOfBlocks, AvailabilityMode availabilityMode) {
            // The reported size is at least 950 blocks of 136 bytes plus the list header. An entry
            // of 3 blocks still reports 950 * 136 = 129200 bytes plus the header, while 1000
            // blocks would report 136000 plus the header.
            int numBytesSent = Math.Max(NamedMapTransportConstants.MinChunkBlocks, numberOfBlocks) * NamedMapTransportConstants.BlockOffsetEntrySize + HsvProtocol.Structures.sizeof_HSV_KVLIST_HDR;
            // ToArray copies from 0 to the stream length, so the chunk must already be cut to
            // length and begin with its header. The ObjectArray constructor also checks the copy
            // against SOSSLIB_MAX_OBJLEN.
            ObjectArray<Object> data = new ObjectArray<Object>(chunk.ToArray(), 0, (int)chunk.Length);

            CMapKVAccessor cpAccessor = new CMapKVAccessor(key);
            int returnCode = NamedMapTransportConstants.ChunkRetry;
            int status = 0;

            for(int i = 0; i < NamedMapTransportConstants.MaxChunkWriteAttempts && returnCode == NamedMapTransportConstants.ChunkRetry; i++) {
                // NoReplicas mode passes SOSSLIB_PUT_USE_NO_REPLICAS, and any other mode passes 0.
                // returnCode and status are updated by reference on each send.
                cpAccessor.Put(data.bytes, data.offset, data.count, numBytesSent, numberOfEntries, (availabilityMode == AvailabilityMode.NoReplicas) ? NamedMapConstants.SOSSLIB_PUT_USE_NO_REPLICAS : 0, ref returnCode, ref status);
            }

            if(returnCode == NamedMapTransportConstants.ChunkRetry) {
                throw new StateServerException(null, NamedMapTransportConstants.UnknownError, null,
                                                    string.Format("Error occurred while writing key-value chunk. Return code = {0}", returnCode));
            }

            return returnCode;
        }

        /// <summary>
        /// Appends one entry at the stream position as header, key bytes, then value bytes, and
        /// leaves the position at the entry's end so another entry can follow. Returns false
        /// without writing the header when the header does not fit or the key or value overflows
        /// the output. Throws on serialization errors or when a fixed-length value has the wrong
        /// size.
        /// </summary>
        public static bool WriteKeyValue(BufferDataOutputStream dataOutput, object key, byte[] keySerializedBytes, CustomSerializer<TKey> keySerializer, object value, CustomSerializer<TValue> valueSerializer, int version, bool fixedValueLength, int valueLength) {
            MemoryStream memoryStream = dataOutput.Buffer;

            int originalStreamPosition = (int)memoryStream.Position;

            // space for key value header
            int kvHeaderSize = fixedValueLength ? HsvProtocol.Structures.sizeof_HSV_KVAL_FIXEDVAL_HDR : HsvProtocol.Structures.sizeof_HSV_KVAL_HDR;
            // At least one byte beyond the header must remain within the stream length.
            if(memoryStream.Length - memoryStream.Position <= kvHeaderSize)
            {
                return false; // exit method: not enough size in buffer for required header space
            }
            // originalStreamPosition now marks the start of the key. It later gives the key size
            // and, minus the header size, the header's position.
            memoryStream.Position = originalStreamPosition + kvHeaderSize;
            originalStreamPosition = (int)memoryStream.Position;

            try {
                dataOutput.Write(keySerializedBytes, 0, keySerializedBytes.Length);
            } catch(Exception e) {
                throw new StateServerException(null, NamedMapTransportConstants.UnknownError, null,
                                                    string.Format("Cannot write the serialize key {0} into the memory stream. Key's length: {1}", ((TKey)key).ToString(), originalStreamPosition), e);
            }
            // else it will throw and exception on overflow - but since sizes are variable, not throw worthy
            // position automatically changed with serialization
            // avoid writing value if key is not in buffer
            if(dataOutput.IsOverflown()) {
                return false;
            }

            memoryStream = dataOutput.Buffer;
            var keySize = (int)memoryStream.Position - originalStreamPosition;
            int valSize = 0;

            // A null value, as sent by the delete calls, leaves valSize at 0 and writes no value
            // bytes.
            if(value != null) {
                // valSize holds the value's start position here and becomes its length below.
                valSize = (int)memoryStream.Position;
                try {
                    valueSerializer.Serialize(dataOutput.GetStream(), (TValue)value);
                } catch(SerializationException ex) {
                    throw new StateServerException(null, NamedMapTransportConstants.UnknownError, null,
                        string.Format("An error occurred while serializing TValue. Key: {0}, key's length: {1}, value: {2}, value's length: {3}", ((TKey)key).ToString(), keySize, ((TValue)value).ToString(), valSize), ex);
                } catch(ArgumentNullException argNullEx) {
                    throw new StateServerException(null, NamedMapTransportConstants.UnknownError, null,
                       string.Format("Cannot serialize TValue, the stream was null. Key: {0}, key's length: {1}, value: {2}, value's length: {3}", ((TKey)key).ToString(), keySize, ((TValue)value).ToString(), valSize), argNullEx);
                } catch(Exception ex) {
                    throw new StateServerException(null, NamedMapTransportConstants.UnknownError, null,
                       string.Format("Cannot serialize TValue. Key: {0}, key's length: {1}, value: {2}, value's length: {3}", ((TKey)key).ToString(), keySize, ((TValue)value).ToString(), valSize), ex);
                }

                // avoid writing key if value doesn't fit the buffer
                if(dataOutput.IsOverflown())
                    return false;

                memoryStream = dataOutput.Buffer;
                valSize = (int)memoryStream.Position - valSize;
                // In fixed-length maps the serializer must write exactly _valueLength bytes. For
                // example, with 8 expected, a 12-byte result throws.
                if(fixedValueLength && valSize != valueLength)
                    throw new StateServerException(null, NamedMapTransportConstants.UnknownError, null,
                        string.Format("Value length does not match. Expected: {0}, actual: {1}", valueLength, valSize));
            }

            // finally go back and write headers as well, first account the position of the stream
            int streamEndPos = (int)memoryStream.Position;
            // Headers come last because the key and value sizes are known only after serializing.
            memoryStream.Position = originalStreamPosition - kvHeaderSize; // revert back to start of header
            // The fixed-value header carries only the key size and version. The variable header
            // also carries the value size.
            if(fixedValueLength) {
                HsvProtocol.Structures.write_HSV_KVAL_FIXEDVAL_HDR(memoryStream, keySize, version);
            } else {
                HsvProtocol.Structures.write_HSV_KVAL_HDR(memoryStream, keySize, version, valSize);
            }
            memoryStream.Position = streamEndPos; // move ahead position of the stream to end of the stream

            return true;
        }

        /// <summary>
        /// initialize buffer for get request with all headers and no value
        /// </summary>
        /// <param name="dataOutput"></param>
        /// <param name="key"></param>
        /// <param name="keySerializedBytes"></param>
        /// <param name="keySerializer"></param>
        /// <param name="fixedValueLength"></param>
        private static void InitializeGetRequestBuffer(BufferDataOutputStream dataOutput, object key, byte[] keySerializedBytes, CustomSerializer<TKey> keySerializer, bool fixedValueLength) {
            // Leaves room for the header, writes the key bytes, cuts the stream to header plus
            // key, then writes the header with version 0 and value size 0. Unlike WriteKeyValue, a
            // key that overflows the output throws instead of returning false.
            MemoryStream memoryStream = dataOutput.Buffer;

            int originalStreamPosition = (int)memoryStream.Position;
            memoryStream.Position = originalStreamPosition + (fixedValueLength ? HsvProtocol.Structures.sizeof_HSV_KVAL_FIXEDVAL_HDR : HsvProtocol.Structures.sizeof_HSV_KVAL_HDR);
                        
            // no need to serialize with key to get partition - no rules will be applied            
            int keySize = 0;
            // A null key, as Size passes, gives a header-only request with key length 0, and
            // keySerializedBytes is not read.
            if(key != null) {
                keySize = (int)memoryStream.Position;
                try {
                    dataOutput.Write(keySerializedBytes, 0, keySerializedBytes.Length);
                } catch(Exception e) {
                    throw new StateServerException(null, NamedMapTransportConstants.UnknownError, null,
                       string.Format("Cannot write the serialized key value into a memory stream. Key: {0}, key's length: {1}", ((TKey)key).ToString(), keySize), e);
                }
                // else it will throw and exception on overflow - but since sizes are variable, not throw worthy
                if(dataOutput.IsOverflown()) {
                    throw new StateServerException(null, NamedMapTransportConstants.UnknownError, null, "Key does not fit into the buffer");
                }

                memoryStream = dataOutput.Buffer;
                keySize = (int)memoryStream.Position - keySize;
            }

            // Cutting the length here makes the request end right after the key, whatever the
            // reused buffer held before.
            memoryStream.SetLength(memoryStream.Position);
            memoryStream.Position = originalStreamPosition; // go back to the original stream position before exit                

            // write header            
            if(fixedValueLength) {
                HsvProtocol.Structures.write_HSV_KVAL_FIXEDVAL_HDR(memoryStream, keySize, 0);
            } else {
                HsvProtocol.Structures.write_HSV_KVAL_HDR(memoryStream, keySize, 0, 0);
            }
        }

        // key ser steps as of NamedMap.Put
        public static byte[] SerializeKeyAndGetPartition(TKey key, CustomSerializer<TKey> keySerializer, bool calcPartitionNumber, int numPartitions, out int partition) {
            // Serializes the key into a new stream and returns exactly the bytes written.
            // partition stays 0 unless calcPartitionNumber is true. Any serializer failure becomes
            // a StateServerException with UnknownError.
            partition = 0;
            MemoryStream keyStream = new MemoryStream();
            try {
                keySerializer.Serialize(keyStream, key);
            } catch(SerializationException ex) {
                throw new StateServerException(null, NamedMapTransportConstants.UnknownError, null,
                    string.Format("An error occurred while serializing the key {0}", key.ToString()), ex);
            } catch(ArgumentNullException argNullEx) {
                throw new StateServerException(null, NamedMapTransportConstants.UnknownError, null,
                    string.Format("Cannot serialize the key {0}, the stream was null", key.ToString()), argNullEx);
            } catch(Exception ex) {
                throw new StateServerException(null, NamedMapTransportConstants.UnknownError, null,
                    string.Format("Cannot serialize the key {0}", key.ToString()), ex);
            }
            byte[] keySerializedBytes = keyStream.ToArray();

            if(calcPartitionNumber) {
                partition = GetPartition(keySerializedBytes, numPartitions);
            }

            return keySerializedBytes;
        }

        /// <summary>
        /// A request key combines the application id, partition, operation code and chunk flag.
        /// Every caller in this file passes true for isChunk.
        /// </summary>
        public static StateServerKey GetStateServerKey(uint appId, int partitionNumber, int opCode, bool isChunk) {
            return new StateServerKey(appId, partitionNumber, opCode, isChunk);
        }
    }

    /// <summary>
    /// Wrapper class for a serializable object. Stores it as a byte array.
    /// </summary>
    internal class ObjectArray<T> {
        /// <summary>
        /// Object the bytes belong to. The byte-array constructors leave it null.
        /// </summary>
        internal Object obj;

        /// <summary>
        /// May be longer than the data: only count bytes from offset are meaningful, because the
        /// serializing constructor stores the stream's whole internal buffer.
        /// </summary>
        internal byte[] bytes;
        internal int offset;
        internal int count;

        /// <summary>
        /// Creates a new instance with no backing object.
        /// </summary>
        /// <param name="bytes">Object byte array</param>
        /// <param name="offset">Starting index from which the serialized object will be read</param>
        /// <param name="count">Length of the serialized object</param>
        public ObjectArray(byte[] bytes, int offset, int count) : this(null, bytes, offset, count) { }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="obj">Object instance</param>
        /// <param name="bytes">Object byte array</param>
        /// <param name="offset">Starting index from which the serialized object will be read</param>
        /// <param name="count">Length of the serialized object</param>
        public ObjectArray(Object obj, byte[] bytes, int offset, int count) {
            this.obj = obj;
            this.bytes = bytes;
            this.offset = offset;
            this.count = count;
            Verify();
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="obj">Object instance</param>
        /// <param name="cs">Custom serializer, if null then default <c>BinaryWriter</c> is used</param>
        public ObjectArray(Object obj, CustomSerializer<T> cs) {
            this.obj = obj;
            // Serializes with cs, falling back to BinaryFormatter when cs is null or throws. count
            // is taken from the stream length because the returned array is the internal buffer
            // and can be larger.
            SerializingStream ss = new SerializingStream(NamedMapTransportConstants.SerializingStreamCapacity);

            bytes = ss.Serialize(obj, cs);
            offset = 0;
            count = (int)ss.Length;
            Verify();
        }

        /// <summary>
        /// Tries the custom deserializer first; on any exception it rewinds and retries with
        /// BinaryFormatter. Returns null when there are no bytes.
        /// </summary>
        private Object DeserializeObject(CustomSerializer<T> cs) {
            if(bytes == null) return null;

            // Attempt custom deserialization
            System.IO.MemoryStream objectInputStream = new System.IO.MemoryStream(bytes, offset, count);

            // Position 0 of this stream maps to bytes[offset], so the rewind in the catch goes
            // back to the start of the object, not the start of the array.
            if(cs != null) {
                try {
                    var readValue = cs.Deserialize(objectInputStream);
                    objectInputStream.Close();
                    return readValue;
                } catch {
                    // Reset index to probe again
                    objectInputStream.Position = 0;
                }
            }

            //Default serialization
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter =
                new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            Object obj = formatter.Deserialize(objectInputStream);
            objectInputStream.Close();
            objectInputStream.Dispose();
            return obj;
        }

        /// <summary>
        /// Deserializes the specified byte array containing a serialized .NET object, and returns the .NET object.
        /// </summary>
        /// <param name="bytes">Object byte array</param>
        /// <param name="offset">Starting index from which the serialized object will be read</param>
        /// <param name="count">Length of the serialized object</param>
        /// <param name="cs">Custom serializer which will perform the serialization efficiently</param>
        /// <returns>.NET object</returns>
        public static Object Deserialize(byte[] bytes, int offset, int count, CustomSerializer<T> cs) {
            // Verify rejects a range outside the array before any deserialization is tried.
            ObjectArray<T> objarr = new ObjectArray<T>(bytes, offset, count);
            return objarr.DeserializeObject(cs);
        }

        /// <summary>
        /// Deserializes the specified byte array containing a serialized .NET object, and returns the .NET object.
        /// </summary>
        /// <param name="bytes">Object byte array</param>
        /// <param name="cs">Custom serializer which will perform the serialization efficiently</param>
        /// <returns>.NET object</returns>
        public static Object Deserialize(byte[] bytes, CustomSerializer<T> cs = null) { return ObjectArray<T>.Deserialize(bytes, 0, bytes.Length, cs); }

        /// <summary>
        /// Serializes object using the binary formatter (default .NET serialization) and returns it in the form of a byte array.
        /// </summary>
        /// <param name="obj">Object to be serialized</param>
        /// <returns>Byte representation of the object</returns>
        public static byte[] Serialize(Object obj) {
            // Copies only the first count bytes, dropping the unused capacity of the internal
            // buffer. cs is null, so BinaryFormatter does the serializing.
            ObjectArray<T> objarr = new ObjectArray<T>(obj, null);
            byte[] retbytes = new byte[objarr.count];
            for(int i = 0; i < objarr.count; ++i) {
                retbytes[i] = objarr.bytes[i];
            }
            return retbytes;
        }

        /// <summary>
        /// Serializes object using the specified serializer and returns it in the form of a byte array.
        /// </summary>
        /// <param name="obj">Object to be serialized</param>
        /// <param name="cs">Custom serializer which will perform the serialization</param>
        /// <returns>Byte representation of the object</returns>
        public static byte[] Serialize(Object obj, CustomSerializer<T> cs) {
            // Same trimming as the other overload, except that cs is tried first and
            // BinaryFormatter is used if it throws.
            ObjectArray<T> objarr = new ObjectArray<T>(obj, cs);
            byte[] retbytes = new byte[objarr.count];
            for(int i = 0; i < objarr.count; ++i) {
                retbytes[i] = objarr.bytes[i];
            }
            return retbytes;
        }

        /// <summary>
        /// Checks in order: count against SOSSLIB_MAX_OBJLEN, a negative offset, a negative count,
        /// null bytes with a positive count, and a range past the end of the array. A count of 0
        /// with null bytes passes. For example, length 10, offset 4 and count 7 fails because only
        /// 6 bytes remain.
        /// </summary>
        private void Verify() {
            if(count > NamedMapConstants.SOSSLIB_MAX_OBJLEN) {
                throw new ArgumentException("Object is larger than maximum size (" + NamedMapConstants.SOSSLIB_MAX_OBJLEN + ") bytes.");
            }
            if(offset < 0) {
                throw new ArgumentException("The offset value must not be less than zero.");
            }
            if(count < 0) {
                throw new ArgumentException("Count must not be less than zero.");
            }
            if(count > 0 && bytes == null) {
                throw new System.NullReferenceException("Bytes array must not be null when count is greater than zero.");
            }
            if(count > 0 && (bytes.Length - offset) < count) {
                throw new ArgumentException("Offset and length were out of bounds for the array or count is greater than the number of elements from index to the end of the source collection.");
            }
        }

        /// <summary>
        /// Memory stream that serializes objects into its own buffer.
        /// </summary>
        internal class SerializingStream : MemoryStream {
            /// <summary>
            /// This is only the starting capacity; the stream grows as needed.
            /// </summary>
            public SerializingStream(int initialCapacity) : base(initialCapacity) { }

            /// <summary>
            /// Default serialization of object.
            /// </summary>
            /// <param name="obj">Object whose byte array representation is required</param>
            /// <returns></returns>
            public byte[] Serialize(Object obj) {
                // Returns GetBuffer, the whole internal array, after rewinding to 0. Callers must
                // use Length for the size of the data.
                try {
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter =
                        new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    formatter.Serialize(this, obj);
                    // reset stream to position 0 for the new data 
                    this.Seek(0, SeekOrigin.Begin);
                } catch(SerializationException ex) {
                    throw new StateServerException(null, NamedMapTransportConstants.UnknownError, null,
                        string.Format("An error occurred while serializing the object {0}", obj.ToString()), ex);

                } catch(ArgumentNullException argNullEx) {
                    throw new StateServerException(null, NamedMapTransportConstants.UnknownError, null,
                        string.Format("Cannot serialize the object {0}, the stream was null", obj.ToString()), argNullEx);

                } catch(Exception ex) {
                    throw new StateServerException(null, NamedMapTransportConstants.UnknownError, null,
                        string.Format("Cannot serialize the object {0}", obj.ToString()), ex);
                }
                return this.GetBuffer();
            }

            /// <summary>
            /// Falls back to BinaryFormatter when cs is null or throws. After a failure, the
            /// fallback writes again from position 0.
            /// </summary>
            public byte[] Serialize(Object obj, CustomSerializer<T> cs) {
                if(cs == null) return Serialize(obj);
                try {
                    cs.Serialize(this, (T)obj);
                } catch {
                    this.Position = 0;
                    // try default serialization
                    return Serialize(obj);
                }
                return this.GetBuffer();
            }
        }
    }

    /// <summary>
    /// Serializable predicate checked against each key and value while a query runs.
    /// </summary>
    [Serializable]
    public abstract class QueryCondition<TKey, TValue> {
        /// <summary>
        /// A true result makes EvalPartialKeySet include the entry's key.
        /// </summary>
        public abstract bool CheckCondition(TKey key, TValue value);
    }

    /// <summary>
    /// Invocable query that collects the keys of matching entries as bytes. Its base receives
    /// MergeImpl as the merge delegate for partial results.
    /// </summary>
    [Serializable]
    internal class QueryOperation<TKey, TValue, T> : NamedMapInvokable<TKey, TValue, T, byte[]>
        where T : QueryCondition<TKey, TValue> {

        /// <summary>
        /// Never means every key is written with a 4-byte length before it, so readers can jump to
        /// the next key exactly. Other modes write keys back to back.
        /// </summary>
        private AutoCorrectStreamPosition _eAutoCorrectStreamPosition = AutoCorrectStreamPosition.Never;
        private static object _syncObject = new object();

        public QueryOperation(
            AutoCorrectStreamPosition eAutoCorrectStreamPosition) : base(null, (byte[] a, byte[] b, T condition) => { return MergeImpl(a, b, condition); }) {
            _eAutoCorrectStreamPosition = eAutoCorrectStreamPosition;
        }

        /// <summary>
        /// Joins a then b, treating null or empty arrays as empty. For example, 3 bytes and 2 bytes
        /// give 5 bytes, with b starting at index 3.
        /// </summary>
        public static byte[] MergeImpl(byte[] a, byte[] b, T condition) {
            byte[] retVal = null;
            int aLen = 0;
            int bLen = 0;
            if(a != null && a.Length > 0)
                aLen = a.Length;
            if(b != null && b.Length > 0)
                bLen = b.Length;
            retVal = new byte[aLen + bLen];
            if(aLen > 0)
                System.Array.Copy(a, 0, retVal, 0, aLen);
            if(bLen > 0)
                System.Array.Copy(b, 0, retVal, aLen, bLen);
            return retVal;
        }

        /// <summary>
        /// Walks the context's entries and serializes the key of each match, or of every entry when
        /// condition is null. mergeObjExists turns true on any match. The result is null when
        /// nothing was written, which includes the case of no key serializer.
        /// </summary>
        public override byte[] EvalPartialKeySet(NamedMapInvokableContext<TKey, TValue> context, T condition, out bool mergeObjExists) {
            CustomSerializer<TKey> keySerializer = null;
            mergeObjExists = false;
            if(context != null) {
                keySerializer = context.GetMap().KeySerializer;
            }

            MemoryStream memoryStream = new MemoryStream(256);
            int matchingEntries = 0;
            byte[] intBytes = new byte[sizeof(int)];
            while(context != null && context.Next()) {
                if(condition == null || (condition != null && condition.CheckCondition(context.Key, context.Value))) {
                    if(Utils.traceLevel.TraceVerbose && _eAutoCorrectStreamPosition == AutoCorrectStreamPosition.Never)
                        matchingEntries++;
                    mergeObjExists = true;
                    if(keySerializer != null) {
                        var currPos = memoryStream.Position;
                        if(_eAutoCorrectStreamPosition == AutoCorrectStreamPosition.Never) {
                            // Reserves 4 bytes for the length. Seeking past the end is allowed,
                            // and the key write that follows extends the stream over the gap.
                            memoryStream.Seek(sizeof(int), SeekOrigin.Current);
                        }
                        keySerializer.Serialize(memoryStream, context.Key);
                        if(_eAutoCorrectStreamPosition == AutoCorrectStreamPosition.Never) {
                            // For a key that serializes to 12 bytes, starting at position 20, the
                            // key ends at 36. keyLength is then 36 - 20 - 4 = 12, which is written
                            // at 20 before the position moves to 36.
                            int keyLength = (int)(memoryStream.Position - currPos - sizeof(int));
                            intBytes = BitConverter.GetBytes(keyLength);
                            memoryStream.Position = currPos;
                            memoryStream.Write(intBytes, 0, sizeof(int));
                            memoryStream.Position += keyLength;
                            Logger.LogVerboseMsg(string.Format("[EvalPartialKeySet] #{0}. Key: {1}, value: {2}, key's length: {3}", matchingEntries, context.Key, context.Value, keyLength), false);
                        }
                    }
                }
            }
            if(memoryStream.Length <= 0)
                return null;
            return memoryStream.ToArray();
        }

        /// <summary>
        /// Runs the query through map.Invoke and wraps the merged key bytes in a lazily decoded
        /// result. A null result gives an empty enumeration.
        /// </summary>
        public static IEnumerable<TKey> Run(NamedMap<TKey, TValue> map, T condition, TimeSpan queryTimeout) {
            QueryOperation<TKey, TValue, T> queryOperation =
                new QueryOperation<TKey, TValue, T>(map.AutoCorrectStreamPosition);
            byte[] value = map.Invoke(queryOperation, condition, queryTimeout);
            CustomSerializer<TKey> keySerializer = map.KeySerializer;
            if(value == null)
                return new NamedMapQueryResults<TKey>(null, keySerializer, map.AutoCorrectStreamPosition);
            // Wraps the returned array without copying it.
            MemoryStream keyStream = new MemoryStream(value, 0, value.Length, true, true);
            return new NamedMapQueryResults<TKey>(keyStream, keySerializer, map.AutoCorrectStreamPosition);
        }
    }

    /// <summary>
    /// NamedMapQueryResult enumerator
    /// </summary>
    [Serializable()]
    internal class NamedMapQueryResults<TKey> : IEnumerable<TKey>, IEnumerator<TKey> {
        /// <summary>
        /// Encoded keys. This instance reads the stream directly, while GetEnumerator hands out
        /// copies.
        /// </summary>
        private MemoryStream _source;
        /// <summary>
        /// Left out of formatter serialization of this object.
        /// </summary>
        [NonSerialized()]
        private CustomSerializer<TKey> _serializer;
        private IEnumerator _sourceEnumerator;
        private TKey _current;
        private AutoCorrectStreamPosition _eAutoCorrectStreamPosition = AutoCorrectStreamPosition.Never;

        public NamedMapQueryResults(MemoryStream source, CustomSerializer<TKey> serializer, AutoCorrectStreamPosition eAutoCorrectStreamPosition) {
            _source = source;
            _sourceEnumerator = this;
            _serializer = serializer;
            _eAutoCorrectStreamPosition = eAutoCorrectStreamPosition;
        }

        /// <summary>
        /// Each enumeration gets a new instance over a copy of the bytes, so enumerations never
        /// share a read position. A null source stays null and yields nothing.
        /// </summary>
        public IEnumerator<TKey> GetEnumerator() {
            return new NamedMapQueryResults<TKey>(_source == null ? null : new MemoryStream(_source.ToArray()), _serializer, _eAutoCorrectStreamPosition);
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Throws for reference-type keys when no key is current: before the first MoveNext and
        /// after the end. For value-type keys the default value is returned instead.
        /// </summary>
        public TKey Current {
            get {
                if(_current == null)
                    throw new InvalidOperationException(StringResources.ERR_NoCurrentEnumPosition);

                return _current;
            }
        }

        Object IEnumerator.Current {
            get {
                return Current;
            }
        }

        /// <summary>
        /// To meet IEnumerator specifications.
        /// </summary>
        public void Dispose() { }

        /// <summary>
        /// Steps through the collection and deserializes the value for the current position.
        /// </summary>
        /// <returns>Whether or not the position is valid</returns>
        public bool MoveNext() {
            // In Never mode each key is read as a 4-byte length followed by the key. The position
            // is then set to the end given by that length, so the next read stays aligned even if
            // the deserializer reads more or fewer bytes. Other modes rely on the deserializer
            // stopping at the end of the key.
            if(_source != null && _source.Length - _source.Position > 0) {
                var currPos = 0;
                int keyLength = 0;
                if(_eAutoCorrectStreamPosition == AutoCorrectStreamPosition.Never) {
                    byte[] tmp = new byte[sizeof(int)];
                    _source.Read(tmp, 0, sizeof(int));
                    keyLength = System.BitConverter.ToInt32(tmp, 0);
                    currPos = (int)_source.Position + keyLength;
                }
                _current = _serializer.Deserialize(_source);
                if(_eAutoCorrectStreamPosition == AutoCorrectStreamPosition.Never) {
                    _source.Seek(currPos, SeekOrigin.Begin);
                    _source.Position = currPos;
                }
                return true;
            } else {
                _current = default(TKey);
                return false;
            }
        }

        /// <summary>
        /// Resets the collection
        /// </summary>
        public void Reset() {
            // Rewinds so the next MoveNext starts at the first key again.
            _current = default(TKey);
            if(_source != null)
                _source.Position = 0;
        }

        /// <summary>
        /// Copies the contents of the backing collection into the specified <c>System.Array</c>
        /// </summary>
        /// <param name="array"><c>System.Array</c> the data is to be copied into</param>
        /// <param name="index">Index in the collection from where to start copying</param>
        public void CopyTo(Array array, int index) {
            if(array == null) {
                throw new ArgumentNullException("array");
            }
            if(array.Rank != 1) {
                throw new ArgumentException(StringResources.ERR_MultiDimensionalArray);
            }
            // Counting walks a separate copy, so this instance's position does not move. For
            // example, 3 keys at index 2 need an array of length 5, and length 4 throws.
            long count = System.Linq.Enumerable.Count(this);
            if(index < 0 || (index + count) > array.Length) {
                throw new ArgumentOutOfRangeException("index");
            }

            // A new enumerator is used, so the copy starts at the first key regardless of this
            // instance's position.
            IEnumerator<TKey> enumerator = GetEnumerator();
            for(int i = index; i < (count + index); ++i) {
                if(!enumerator.MoveNext()) break;
                array.SetValue(enumerator.Current, i);
            }
        }
    }
}
