using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Sydavan.Dotnet.Interop;

namespace Sydavan
{
namespace Client
{
	namespace Concurrent
	{
		/// <summary> A class to read key/values concurrently from the cache.</summary>
		/// The class can read map entries from the cache from a collection of partitions
		/// using parallel requests. Programs should use a ConcurrentMapReader object to 
		/// since the performance of sequential reads may not be acceptable.
		internal class ConcurrentMapReader<TKey, TValue> : IDisposable
		{
			private ServerConnectionPool _requestHandler;
			const String _readerId = "ConcurrentMapReader";
			private bool _disposed;
			private bool _useMemoryMappedFiles;
			private ChunkBufferPool _emptyResponseBuffers;
			private uint _mapId;
			private int _targetChunkSize;

			public Boolean AutoCorrectStreamPosition{ get; set; }

			private KeyValueChunkWithHeader _currentChunk;
			private static ChunkBuffer EXCEPTION_TOKEN = new ChunkBuffer (new MemoryStream ());
			private static ChunkBuffer COMPLETE_TOKEN = new ChunkBuffer (new MemoryStream ());

			private Task _keylistsReadTask;
			private BlockingCollection<ChunkBuffer> _readyChunks = new BlockingCollection<ChunkBuffer> ();
			private CustomSerializer<TKey> _keySerializer;
			private CustomSerializer<TValue> _valueSerializer;
			private Boolean _fixedValueLength;
			private int _valueLength;
			private CancellationTokenSource _cancelTokenSource = new CancellationTokenSource ();

			private TKey _key;
			private TValue _value;
			private static int _readKeyCounter = 0;

			private Boolean _bRebuildPartionMap = false;
			private Boolean _currentChunkHeld = false;
			private StateServerException _retException = null;

			private readonly object _syncObj = new object();

			internal ConcurrentMapReader (ChunkBufferPool bufferPool, uint mapId,
				CustomSerializer<TKey> keySerializer, CustomSerializer<TValue> valueSerializer)
			{
				_requestHandler = ServerConnectionPool.GetInstance ();

				this._mapId = mapId;
				this.AutoCorrectStreamPosition = false;

				if (bufferPool != null) {
					_targetChunkSize = bufferPool.BufferSize;
					_useMemoryMappedFiles = bufferPool.UseMemoryMappedFiles;
					_emptyResponseBuffers = bufferPool;
				}
				if (keySerializer != null) {
					_keySerializer = keySerializer;
				}
				if (valueSerializer != null) {
					_valueSerializer = valueSerializer;
				}
				if (valueSerializer != null
				   && valueSerializer.GetSize () > 0) {
					_fixedValueLength = true;
					_valueLength = valueSerializer.GetSize ();
				} else {
					_fixedValueLength = false;
					_valueLength = 0;
				}

				// Init lock
				lock( _syncObj )
				{
					_retException = null;
				}

			}

			public void Dispose ()
			{
				Dispose (true);
				GC.SuppressFinalize (this);
			}

			protected virtual void Dispose (bool disposing)
			{
				if (_disposed)
					return;

				if (disposing) {
					// stop the background reads, and release the current and all queued chunk buffers
					_readyChunks.CompleteAdding ();
					_cancelTokenSource.Cancel ();
					if (_currentChunkHeld) {
						_currentChunk.GetChunkBuffer ().Release ();
					}
					foreach (ChunkBuffer chunkBuffer in _readyChunks.GetConsumingEnumerable ()) {
						chunkBuffer.Release ();
					}
					_readyChunks.Dispose ();
				}

				_disposed = true;

			}

			//return partition's keySet
			public void Initialize (int partition)
			{
				Initialize (new int[] { partition });
			}

			//return partitions' keySet
			public void Initialize (int[] partitions)
			{
				_readyChunks = new BlockingCollection<ChunkBuffer> ();
				CancellationToken token = _cancelTokenSource.Token;

				// populate the internal structure with the local copy of 
				// the host to partitions mapping
				if (_bRebuildPartionMap == true) { 
					_requestHandler.RefreshThreadPool (HostToPartitionsMapping.GetCurrent (), true);
				}

				try {
					_keylistsReadTask = _requestHandler.ScheduleLocalOperation (_readerId,
						InitializePartitions (partitions, token));
				} catch (OperationCanceledException e) {
					Logger.LogError (String.Format ("(Initialize-6) Exception occurred, operation canceled: {0}", e.Message));
					// insert EXCEPTION_TOKEN at the end of _readyChunks collection for Read() loop
					_readyChunks.Add (EXCEPTION_TOKEN);
				}
			}

			public void Close ()
			{
				if (_readyChunks.Count != 0) {
					throw new InvalidOperationException ("Read not completed.");
				}
			}

			/// <summary> Reads the next key value pair from the cache. </summary>
			/// This method performs well if the underlying map stream is connected via a
			/// concurrent map reader that is reading data in the background while the parent
			/// NamedMapStream is reading data. Otherwise use CMap<K,V>.get().
			/// <returns> true if more key-value pairs are available to read otherwise false</returns>
			public Boolean ReadNext ()
			{
				_currentChunkHeld = false;
				if (_keylistsReadTask == null) {
					return false;
				}

				// next key and value pair are in buffer
				if (_currentChunk != null && _currentChunk.ReadNextKeyValueHeader ()) {
					try {
						DeserializeKeyAndValue ();
					} catch (Exception e) {
						lock (_syncObj) {
							// Initialize lock
							_retException = new StateServerException (null, (int)SYDAVANErrorCode.SERIALIZATION_ERROR, null, "An error occurred while deserializing a key/value pair", e);
						}
						Logger.LogError (String.Format ("(ReadNext-1) An error occurred while deserializing a key/value pair: {0}", e.Message));
						// Release, and dispose of the data buffer.
						_currentChunk.GetChunkBuffer ().Release ();
						// Cancel any ongoing read task(s), and break the loop.
						_cancelTokenSource.Cancel ();
						throw _retException;
					}
					_currentChunkHeld = true;
					return true;
				}

				// release current chunk
				if (_currentChunk != null && _currentChunk.GetChunkBuffer () != null) {
					_currentChunk.GetChunkBuffer ().Release ();
				}

				// get next chunk from BlockCollection
				ChunkBuffer chunkBuffer = null;
				try {
					chunkBuffer = _readyChunks.Take ();
				} catch (ObjectDisposedException e) {
					Logger.LogError (String.Format ("(ReadNext-2) An error occurred while reading the data chunk: {0}", e.Message));
					throw new StateServerException (null, -115, null, "An error occurred while reading the data chunk. The queued chunk has been disposed", e);
				} catch (Exception e) {
					Logger.LogError (String.Format ("(ReadNext-3) An error occurred while reading the data chunk: {0}", e.Message));
					throw new StateServerException (null, -115, null, "An error occurred while reading the next data chunk", e);
				}

				// an error occurred while reading chunks
				if (chunkBuffer == EXCEPTION_TOKEN) {
					Exception lastException = null;
					try {
						_keylistsReadTask.Wait ();
					} catch (AggregateException ax) { // expecting an AggregateException
						lastException = ax;
						while (lastException is AggregateException) {
							lastException = lastException.InnerException;
						}
						Logger.LogError (String.Format ("(ReadNext-4) An error occurred while reading the data chunk: {0}", 
							_retException != null ? _retException.Message : "_retException was null"));
						throw new StateServerException
							(null, -115, null,
								String.Format ("An error occurred while reading the data chunk. {0}",
									"Look at the embedded exceptions for important details."),
								(_retException != null ? _retException : lastException));
					}


					return false;
				}

				if (chunkBuffer == ConcurrentMapReader<TKey, TValue>.COMPLETE_TOKEN) {
					_currentChunk = null;
					return false;
				}

				// set current chunk
				if (_currentChunk == null) {
					_currentChunk = new KeyValueChunkWithHeader (_fixedValueLength, _valueLength, AutoCorrectStreamPosition);
				}
				_currentChunk.Initialize (chunkBuffer);

				if (_currentChunk.ReadNextKeyValueHeader ()) {
					try {
						DeserializeKeyAndValue ();
					} catch (Exception e) {
						lock (_syncObj) {
							// Initialize lock
							_retException = new StateServerException (null, (int)SYDAVANErrorCode.SERIALIZATION_ERROR, null, "An error occurred while deserializing a key/value pair", e);
						}
						Logger.LogError (String.Format ("(ReadNext-5) An error occurred while deserializing a key/value pair: {0}",
							e.Message));
						// Release, and dispose of the data buffer.
						_currentChunk.GetChunkBuffer ().Release ();
						// Add EXCEPTION_TOKEN, and pass the exception.
						_readyChunks.Add (EXCEPTION_TOKEN);
						// Cancel any ongoing read task(s), and break the loop.
						_cancelTokenSource.Cancel ();
						throw _retException;
                    }
					_currentChunkHeld = true;
					return true;
				} else {
					chunkBuffer.Release ();
				}
				return false;
			}

			public TKey Key {
				get {
					return _key;
				}
			}

			public TValue Value {
				get {
					return _value;
				}
			}

			private void  DeserializeKeyAndValue ()
			{
				try {
					// deserialize key
					_key = _keySerializer.Deserialize (_currentChunk.GetBuffer ());
					if (!_currentChunk.SetNextKeyPosition ()) {
						throw new InvalidOperationException (string.Format (
							"Serialized Key size does not match the header size. The data chunk: {0}",
							_currentChunk));
					}

					// deserialize value
					_value = _valueSerializer.Deserialize (_currentChunk.GetBuffer ());
					if (!_currentChunk.SetNextValuePosition ()) {
						throw new InvalidOperationException (string.Format (
							"Serialized Value size does not match the header size. The data chunk: {0}",
							_currentChunk));
					}
					Interlocked.Increment (ref _readKeyCounter);
				} catch (SerializationException e) {
					Logger.LogError (String.Format ("An error occurred while deserializing a key/value pair: {0}",
						e.Message));
					throw new StateServerException (null, (int)SYDAVANErrorCode.SERIALIZATION_ERROR, null, "An error occurred while deserializing a key/value pair", e);
				} catch (ArgumentNullException e) {
					Logger.LogError (String.Format ("Cannot deserialize a key/value pair, the stream was null: {0}",
						e.Message));
					throw new StateServerException (null, (int)SYDAVANErrorCode.SERIALIZATION_ERROR, null, "Cannot deserialize a key/value pair, the stream was null", e);
				} catch (Exception e) {
					Logger.LogError (String.Format ("Cannot deserialize a key/value pair: {0}", e.Message));
					throw new StateServerException (null, (int)SYDAVANErrorCode.SERIALIZATION_ERROR, null, "Cannot deserialize a key/value pair", e);
				}
			}

			/// <summary>Initialize a given list of SYDAVAN partitions.</summary>
			/// <param name ="partitions"> array of SYDAVAN partitions being read</param>
			private Task<TValue> InitializePartitions (int[] partitions, CancellationToken token)
			{
				return Task.Factory.StartNew<TValue> (() => {
					if (token.IsCancellationRequested) {
						Logger.LogInfo (String.Format ("(Initialize-1) IsCancellationRequested is true"));
						token.ThrowIfCancellationRequested ();
					}

					// Mapped memory file stream.
					ChunkBuffer mmfBuffer = _useMemoryMappedFiles ? new ChunkBuffer () : null;
					try {
						// List of key-value chunk requests.
						List<Task> requestedChunksTaskList = new List<Task> ();
						// Key list container.
						KeyList<TKey, TValue> keyList = new KeyList<TKey, TValue> (NamedMapConstants.HSV_CM_RDKYS_OP, true, _useMemoryMappedFiles, mmfBuffer);

						foreach (int part in partitions) {
							keyList.Initialize (part, _mapId, false);

							foreach (var chunkRequest in keyList.GetChunkRequests (_targetChunkSize, false)) {
								if (chunkRequest.IsPartial ()) {
									throw new InvalidOperationException ("Concurrent map reader should not receive partial chunks.");
								}
								requestedChunksTaskList.Add (_requestHandler
									.SchedulePriorityLocalOperation (_readerId, ReadChunk (chunkRequest, token)));
							}
						}

						// deallocate memory mapped file since hasn't been used by any MemoryStream
						if (mmfBuffer != null) {
							mmfBuffer.DeallocateMMF();
						}

						// Wait for all outstanding tasks to complete.
						foreach (var task in requestedChunksTaskList) {
							if (!task.IsCompleted) {
								task.Wait ();
							}
						}

						// All chunk requests have been initiated (and executed/completed).
						// Insert a token, which signals that no more data chunks are coming.
						_readyChunks.Add (COMPLETE_TOKEN);
					} catch (OperationCanceledException e) {
						Logger.LogError (String.Format ("(Initialize-4) Exception occurred while reading a key-value chunk, operation was canceled: {0}", e.Message));
						// insert EXCEPTION_TOKEN at the end of _readyChunks collection for Read() loop
						_readyChunks.Add (EXCEPTION_TOKEN);
						// close the request handler after an exception
						_requestHandler.Close ();
					} catch (Exception e) {
						Logger.LogError (String.Format ("(Initialize-5) Exception occurred while reading a key-value chunk: {0}", e.Message));
						// insert EXCEPTION_TOKEN at the end of _readyChunks collection for Read() loop
						_readyChunks.Add (EXCEPTION_TOKEN);
						// close the request handler after an exception
						_requestHandler.Close ();
						throw;
					} finally {
						// deallocate memory mapped file also when a partition failed
						if (mmfBuffer != null) {
							mmfBuffer.DeallocateMMF ();
						}
					}

					return default(TValue);
				}, token);
			}

			//populate the internal structure with the very first chunk of data from the specified host and partition
			private Task<TValue> ReadChunk (KeyList<TKey, TValue>.KeyValueChunkRequest chunkRequest, CancellationToken token)
			{
				return Task.Factory.StartNew<TValue> (() => {
					if (token.IsCancellationRequested) {
						Logger.LogInfo (String.Format ("(Initialize-2) IsCancellationRequested is true"));
						token.ThrowIfCancellationRequested ();
					}

					// get an empty response buffer from pool
					ChunkBuffer emptyResponseBuffer = _emptyResponseBuffers.GetBuffer ();
					if (emptyResponseBuffer.Buffer != null &&
					   chunkRequest.GetChunkSize () > emptyResponseBuffer.Buffer.Capacity) {
						if (emptyResponseBuffer.IsMemoryMappedFile ()) {
							emptyResponseBuffer.DeallocateMMF (); // deallocate memory mapped file
						} else {
							// allocate new empty response buffer
							emptyResponseBuffer = new ChunkBuffer (new MemoryStream (chunkRequest.GetChunkSize ()));
							emptyResponseBuffer.SetPool (_emptyResponseBuffers);
						}
					}

					try {
						// build request
						MemoryStream requestBuffer = chunkRequest.CreateRequest ();

						// send request
						StateServerKey mapKey = NamedMapServerTransport<TKey, TValue>.GetStateServerKey (
							_mapId, chunkRequest.GetPartition (), 
							NamedMapConstants.HSV_CM_RDKVPS_OP,
							true
						);

						int responseFlags = 0;

						// create data accessor
						NamedMapDataAccessor dataAccessor = new NamedMapDataAccessor ();
						ReadResult readResult = dataAccessor.ReadData (mapKey,
							requestBuffer.GetBuffer (), (int)requestBuffer.Length, ref emptyResponseBuffer, out responseFlags);

						// process response
						if (readResult.Status != StateServerResult.RESULT_SUCCESS) {
							throw new StateServerException (null, -115,
								mapKey.ToString (), // appending location info
								string.Format ("Cannot read a key-value chunk: {0}", readResult.Status.ToString ()));
						}

						if ((responseFlags & NamedMapConstants.SOSSLIB_MAP_IS_STALE) > 0) {
							_bRebuildPartionMap = true;
						}

						if (!emptyResponseBuffer.IsMemoryMappedFile ()) {
							// use the memory stream that is returned from the
							// server server as the response buffer's memory stream
							emptyResponseBuffer.SetBuffer (new MemoryStream (readResult.Bytes));
						}

						_readyChunks.Add (emptyResponseBuffer);
						Logger.LogVerboseMsg (String.Format ("[CMR.Init] _readyChunks.Count = {0}", _readyChunks.Count));
					} catch (Exception e) {
						Logger.LogError (String.Format ("(Initialize-3) Exception occurred while reading a key-value chunk: {0}", e.Message));
						// abort chunk request by releasing the chunk buffer
						emptyResponseBuffer.Release ();
						// insert EXCEPTION_TOKEN at the end of _readyChunks collection for Read() loop
						_readyChunks.Add (EXCEPTION_TOKEN);
						throw new StateServerException (null, -115, null, "Exception occurred while reading a key-value chunk", e);
					}

					return default(TValue);
				}, token);
			}

		} //end ConcurrentMapReader class

		[Serializable]
		public abstract class CustomSerializer<T>
		{
			public abstract void Serialize (Stream stream, T obj);
			public abstract T Deserialize (Stream stream);
			public Type GetObjectType ()
			{
				return typeof(T);
			}

			public int GetSize ()
			{
				return 0;
			}

		}

		//The default serilaizer applies if users did not specify a serializer in the construction of the NamedMap.
		// It explicitly uses BinaryFormatter.	
		[Serializable]
		public class DefaultSerializer<T> : CustomSerializer<T>
		{
			public DefaultSerializer ()
			{
			}

			/// <summary>Serialize an object to a given stream.</summary>
			/// <param name="stream">a data output stream where an object should be written</param>
			/// <param name="obj">an object to be serialized</param>
			public override void Serialize (Stream stream, T obj)
			{
				BinaryFormatter serializer = new BinaryFormatter ();
				serializer.Serialize (stream, obj);
			}

			/// <summary>Deserialize an object from a given stream.</summary>
			/// <param name="stream">a data input stream from which an object should be read</param>
			/// <returns>a deserialized object</returns>
			public override T Deserialize (Stream stream)
			{
				BinaryFormatter deserializer = new BinaryFormatter ();
				return (T)deserializer.Deserialize (stream);
			}

		} //end DefaultSerializer

		[Serializable]
		class FindValueCondition<TKey, TValue> : QueryCondition<TKey, TValue>
		{
			private TValue value;
			private Type valueSerializerType;

			public FindValueCondition (NamedMap<TKey, TValue> map, TValue val)
			{
				value = val;
				valueSerializerType = map.ValueSerializer.GetType ();
			}

			// The logic for matching conditions must be identical to the logic used by the server.
			public override Boolean CheckCondition (TKey key, TValue val)
			{
				return
					val.Equals (value);
			}
		}

		/// <summary>  This class encapsultes the information about stateserver host
		/// to the stateserver partitions stored on that host.
		/// </summary>
		[Serializable]
		sealed class HostToPartitionsMapping : ISerializable
		{
			private static byte MAGIC = (byte)0xAF;
			[NonSerialized]
			private Dictionary<System.Net.IPAddress, HashSet<int?>> _mapping;
			[NonSerialized]
			private int _numberOfPartitions;
			static List<System.Net.IPAddress> _localInterfaces = ServerConnectionPool.GetLocalInterfaces ();

			public  HostToPartitionsMapping (Dictionary<System.Net.IPAddress, HashSet<int?>> mapping)
			{
				_mapping = mapping;
				_numberOfPartitions = CalculateNumberOfPartitions (mapping);
			}

			/// <summary>
			/// Derserialization constructor.
			/// </summary>
			/// <param name="info"></param>
			/// <param name="context"></param>
			private HostToPartitionsMapping (SerializationInfo info, StreamingContext context)
			{
				MemoryStream ms = (MemoryStream)info.GetValue ("HostToPartitionsMapping", typeof(MemoryStream));
				DeserializeObject (ms);
			}

			/// <summary>
			/// Serialization function.
			/// </summary>
			/// <param name="info"></param>
			/// <param name="context"></param>
			void ISerializable.GetObjectData (SerializationInfo info, StreamingContext context)
			{
				if (info == null)
					throw new ArgumentNullException ("info");

				info.AddValue ("HostToPartitionsMapping", SerializeObject ());
			}


			/// <summary>  Returns the list of partitions stateserver  
			/// partitions hosted on this machine.
			/// </summary>
			/// <returns> all stateserver partitions on local host (or all me)
			/// </returns>
			public HashSet<int?> GetLocalPartitions ()
			{
				HashSet<int?> result = new HashSet<int?> ();
				if (_localInterfaces != null) {
					foreach (System.Net.IPAddress hostIP in _localInterfaces) {
						if (_mapping.ContainsKey (hostIP)) {
							_mapping.TryGetValue (hostIP, out result);
							return result;
						}
					}
				}
				return result;
			}


			public Boolean DoesLocalHostHavePartitions ()
			{
				if (_localInterfaces != null) {
					foreach (System.Net.IPAddress hostIP in _localInterfaces) {
						if (_mapping.ContainsKey (hostIP)) {
							return true;
						}
					}
				}
				return false;
			}

			/// <summary>  Returns the host IP address of the statservers
			/// that is to be used to connect to the stateserver 
			/// partition partition.
			/// 
			/// </summary>
			/// <returns> stateserver host IP of the stateserver partition
			/// partition
			/// </returns>
			public System.Net.IPAddress GetHostIPForPartition (int partition)
			{
				HashSet<int?> tmpSet = new HashSet<int?> ();
				foreach (System.Net.IPAddress hostAddress in _mapping.Keys) {
					_mapping.TryGetValue (hostAddress, out tmpSet);
					if (tmpSet.Contains (partition)) {
						return hostAddress;
					}
				}
				return null;
			}

			/// <summary>  Returns the number of stateserver hosts.
			/// </summary>
			/// <returns> number of machines where stateserver is running
			/// </returns>
			public int GetNumberOfHosts ()
			{
				return _mapping.Count;
			}

			/// <summary>  Returns all the stateserver host IP addresses in the stateserver
			/// partition.
			/// 
			/// </summary>
			/// <returns> all IP address of all machineswhere statestoerver is running
			/// </returns>
			public Dictionary<System.Net.IPAddress,HashSet<int?>>.KeyCollection  GetHosts ()
			{
				return _mapping.Keys;
			}

			public HashSet<int?> GetPartitions (System.Net.IPAddress host)
			{
				HashSet<int?> partitions = new HashSet<int?> ();
				_mapping.TryGetValue (host, out partitions);
				return partitions;
			}

			/// <summary>Creates a list of partitions that are to be requested from the stateserver hosts.
			/// Thie method will uniformely distribute numItems among the available hosts.
			/// </summary>
			/// <param name ="numItems">number of SYDAVAN partitions staying on all hosts </param>
			/// <returns> an array of partitions to request</returns>
			public int[] GenerateEvenItemDistribution (int numItems)
			{
				if (numItems > _numberOfPartitions) {
					throw new ArgumentOutOfRangeException ("Not enough partitions for requested distribution.");
				}

				HashSet<int?> usedPartition = new HashSet<int?> ();
				HashSet<int?> partitions = new HashSet<int?> ();
				int[] partitionsToRead = new int[numItems];
				int currentItemIndex = 0;

				// Host by host, pick an unused partition whose remainder
				// matches the next index to fill.
				do {
					foreach (System.Net.IPAddress host in _mapping.Keys) {				
						_mapping.TryGetValue (host, out partitions);
						foreach (int item in partitions) {
							if (!usedPartition.Contains (item)) {
								if (item % numItems == currentItemIndex) {
									usedPartition.Add (item);		
									partitionsToRead [currentItemIndex] = item;
									currentItemIndex++;
									if (currentItemIndex == numItems) {
										return partitionsToRead;
									}
									break;
								}
							}
						}
					}				
				} while(true);
			}

			public override Boolean Equals (Object o)
			{
				if (this == o)
					return true;
				if (o == null || GetType () != o.GetType ())
					return false;

				HostToPartitionsMapping hpm = (HostToPartitionsMapping)o;

				if (_mapping.Count != hpm._mapping.Count
				   || _mapping.Any (e => !hpm._mapping.ContainsKey (e.Key) || !hpm._mapping [e.Key].SetEquals (e.Value)))
					return false;

				return true;
			}

			public override int GetHashCode ()
			{
				return _numberOfPartitions;
			}

			public override String ToString ()
			{
				StringBuilder sb = new StringBuilder ();
				HashSet<int?> sydavan_partitionID = new HashSet<int?> ();
				foreach (var item in _mapping.Keys) {
					sb.AppendFormat (Environment.NewLine);
					sb.AppendFormat ("IP: {0}, ", item.ToString ());
					_mapping.TryGetValue (item, out sydavan_partitionID);
					sb.AppendFormat ("total number of SYDAVAN ps: {0}, list of ps: (", sydavan_partitionID.Count);
					int count = 0;
					foreach (int it in sydavan_partitionID) {
						count++;
						if (count == sydavan_partitionID.Count) {
							sb.AppendFormat ("{0}", it);
						} else {
							sb.AppendFormat ("{0},", it);
						}
					}
					sb.Append (")");
				}
				return String.Format ("HostToPartitionsMapping: {0}", sb.ToString ());
			}

			/// <summary>
			/// Calculate total number of partitions
			/// </summary>
			/// <param name="mapping"></param>
			/// <returns></returns>
			static private int CalculateNumberOfPartitions (Dictionary<System.Net.IPAddress, HashSet<int?>> mapping)
			{
				int total = 0;
				HashSet<int?> partitions = new HashSet<int?> ();
				foreach (System.Net.IPAddress host in mapping.Keys) {
					mapping.TryGetValue (host, out partitions);
					total += partitions.Count;
				}	
				return total;
			}

			/// <summary>Serializes the host to partitions mapping.</summary>
			/// <returns> a serialized representation of the mapping.</returns>
			private MemoryStream SerializeObject ()
			{
				MemoryStream ms = new MemoryStream ();
				BinaryWriter bw = new BinaryWriter (ms);
				HashSet<int?> partitionSet = new HashSet<int?> ();

				bw.Write (_numberOfPartitions);
				bw.Write (_mapping.Count);

				// write data for each host
				foreach (System.Net.IPAddress hostIP in _mapping.Keys) {
					// write authority
					byte[] addrBytes = hostIP.GetAddressBytes ();
					bw.Write ((Int16)addrBytes.Length);
					bw.Write (addrBytes);

					// write magic byte
					bw.Write (MAGIC);

					// write all partitions setup for the given host
					_mapping.TryGetValue (hostIP, out partitionSet);
					bw.Write ((Int16)partitionSet.Count);
					foreach (int p in partitionSet) {
						if (p > UInt16.MaxValue) {
							throw new InvalidOperationException ("Cannot serialize partition mapping.");
						}
						bw.Write ((Int16)p);
					}
				}

				bw.Flush ();
				ms.Seek (0, SeekOrigin.Begin);

				return ms;
			}

			private void DeserializeObject (MemoryStream ms)
			{
				Int16 sizeOfIPaddr;
				BinaryReader br = new BinaryReader (ms);

				try {
					_numberOfPartitions = br.ReadInt32 ();

					_mapping = new Dictionary<System.Net.IPAddress, HashSet<int?>> ();
					int numHosts = br.ReadInt32 ();
					for (int i = 0; i < numHosts; i++) {
						// read authority
						sizeOfIPaddr = br.ReadInt16 ();
						byte[] addrBytes = new byte[sizeOfIPaddr];
						addrBytes = br.ReadBytes (sizeOfIPaddr);

						// read magic
						if ((byte)(br.ReadByte () & 0xFF) != MAGIC) {
							throw new StateServerException (null, -115, null, "Partition mapping is corrupt (1)");
						}

						// read all partitions for the given host
						int numPartitions = br.ReadInt16 ();
						HashSet<int?> partitionSet = new HashSet<int?> ();
						for (int j = 0; j < numPartitions; j++) {
							partitionSet.Add (br.ReadInt16 ());
						}

						// map host to partitions
						_mapping.Add (new System.Net.IPAddress (addrBytes), partitionSet);
					}
				} finally {
					br.Dispose ();
				}

				if (CalculateNumberOfPartitions (_mapping) != _numberOfPartitions) {
					throw new StateServerException (null, -115, null, "Partition mapping is corrupt (2)");
				}
			}

			/// <summary>  This method returns the current mapping including all the partitions, grouped by 
			/// the host they're stored on.
			/// </summary>
			/// <returns> Map containing the list of stateserver host IPs and the 
			/// partitions they host
			/// </returns>
			public static HostToPartitionsMapping GetCurrent ()
			{
				Dictionary<System.Net.IPAddress, HashSet<int?>> mapping = new Dictionary<System.Net.IPAddress, HashSet<int?>> ();

				// Ask the server for the latest version
				StateServerKey smapKey = new StateServerKey ();
				CMapKVAccessor dataAccessor = new CMapKVAccessor (smapKey);
				int[] ipMapping = dataAccessor.GetPartMap ();
				if (ipMapping.Length != NamedMapConstants.PART_DEF_MAXPART) {
					throw new StateServerException (null, -115, null, string.Format (
						"Cannot read a list of SYDAVAN partitions. Length = {0}", ipMapping.Length));
				}

				HashSet<int?> partitionSet = new HashSet<int?> ();
				System.Net.IPAddress newHostIP = System.Net.IPAddress.Parse ("0.0.0.0");

				for (int i = 0; i < NamedMapConstants.PART_DEF_MAXPART; i++) {
					newHostIP = Utils.IPAddressFromUInt (ipMapping [i]);
					if (mapping.ContainsKey (newHostIP)) {
						mapping.TryGetValue (newHostIP, out partitionSet);
						partitionSet.Add (i);
					} else {
						int?[] parts = { i };
						mapping.Add (newHostIP, new HashSet<int?> (parts.ToList ()));
					}
				}

				return new HostToPartitionsMapping (mapping);
			}
		} //end HostToPartitionsMap
	} // end Sydavan.Client.Concurrent namespace
} // end Sydavan.Client namespace
} // end of Sydavan namespace
