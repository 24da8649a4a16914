/*
 * Maps delegates to stable integer indexes through a shared list that is persisted in serialized
 * form, and keeps a custom serializer and deserializer per appId in that same list.
 * MethodList.innerList is an append-only log of DelegateHolder entries, and an entry's position is
 * its index. Each holder keeps its delegate's BinaryFormatter bytes, so after deserialization the
 * delegate is rebuilt only when it is first read. The lookup dictionaries are never serialized:
 * OnDeserialization rebuilds them, and so does each merge of new tail entries from the persisted
 * copy. Every write path follows the same steps: fetch the copy with
 * MethodListAccessor.GetMap(true), merge its extra entries, append the change, then write the list
 * back with Update. MethodListAccessor also tracks the latest map in a static field, and
 * InvokeParamObjectAccessor serves invoke parameters either from memory or from stored raw bytes.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.Generic;
using System.IO;

namespace Sydavan.Client.MethodInvocation
{
	/// <summary>
	/// This class holds the mapping of delegates to generated method indexes.
	/// It is cached and serialized.
	/// </summary>
	[Serializable]
	class MethodList : ISerializable, IDeserializationCallback
	{
		/// <summary>
		/// Shared marker that is wrapped with an appId and appended to record that custom
		/// serialization for that appId was removed. AddMethodToLocalMaps recognises it through
		/// delegate equality, which compares delegate type, method and target, so a deserialized
		/// copy of the marker still matches.
		/// </summary>
		private static NullMarkerDelegate NullDelegate;

		static MethodList()
		{
			NullDelegate = new NullMarkerDelegate(NullMethod);
		}

        private static void NullMethod()
        {
        }

        private static void Test()
        {
			MethodListAccessor methodListAccessor = new MethodListAccessor();
			methodListAccessor.Update(methodListAccessor.GetMap(true));
        }

		/// <summary>
		/// List entry that serializes only the method name and the delegate's BinaryFormatter
		/// bytes. A deserialized holder has no live delegate until the Delegate getter rebuilds one
		/// from the bytes.
		/// </summary>
		[Serializable]
		private class DelegateHolder : ISerializable
		{
			public string MethodName {get; private set;}

			public byte[] SerializedBytes {get; private set;}

			public DelegateHolder(Delegate method)
			{
				this.Delegate = method;
			}
			
			/// <summary>
			/// _delegate is left null here, so a method that cannot be loaded in this process fails
			/// only when its entry is read, not when the whole list is deserialized.
			/// </summary>
			protected DelegateHolder(SerializationInfo info, StreamingContext context)
			{
				this.MethodName = info.GetString("MethodName");
				this.SerializedBytes = (byte[])info.GetValue("SerializedBytes", typeof(byte[]));
				_delegate = null;
			}

			public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				info.AddValue("MethodName", MethodName);
				info.AddValue("SerializedBytes", SerializedBytes);
			}

			private Delegate _delegate = null;

			public Delegate Delegate
			{
				get
				{
					if(_delegate == null)
					{
						// A holder built from a delegate always has bytes, because the setter
						// fills them. Null bytes can only come from a deserialized holder.
						if(SerializedBytes == null)
						{
							throw new SerializationException(string.Format(StringResources.ERR_DelegateNotSerialized, MethodName));
						}
						else
						{
							MemoryStream ms = new MemoryStream(this.SerializedBytes);
							BinaryFormatter bf = new BinaryFormatter();
							try
							{
								_delegate = (Delegate)bf.Deserialize(ms);
							}
							catch(Exception ex)
							{
								// The failure is logged and then rethrown as
								// SerializationException. The list-rebuilding loops catch that
								// type and skip just this entry.
								Log(string.Concat("Failed to deserialize ", MethodName, ": ", ex.GetType().Name, ": ", ex.Message));
								throw new SerializationException(string.Format(StringResources.ERR_UnableToSerializeDelegate, MethodName), ex);
							}
						}
					}
					return _delegate;
				}
				// This setter runs once, from the constructor. The delegate is serialized before
				// any field is assigned, so a delegate whose target cannot be serialized makes the
				// constructor throw and leaves no half-filled holder.
				private set
				{
					if(value == null)
					{
						throw new ArgumentNullException("value");
					}
					if(_delegate != null)
					{
						throw new InvalidOperationException(StringResources.ERR_DelegateAlreadyEstablished);
					}
					else
					{
						using(MemoryStream ms = new MemoryStream())
						{
							BinaryFormatter bf = new BinaryFormatter();
							bf.Serialize(ms, value);
							ms.Flush();
							this.SerializedBytes = ms.ToArray();
							_delegate = value;
							this.MethodName = value.Method.Name;
						}
					}
				}
			}

		}

		/// <summary>
		/// Entry that ties a Serializer, a Deserializer or the removal marker to an appId. The
		/// AppId is stored next to the base fields so that AddMethodToLocalMaps can route the entry
		/// into the appId maps on every copy of the list.
		/// </summary>
		[Serializable]
		private class SerializationDelegateHolder : DelegateHolder, ISerializable
		{
			public uint AppId {get; private set;}

			public SerializationDelegateHolder(uint appId, Delegate method)
				: base(method)
			{
				this.AppId = appId;
			}
			
			protected SerializationDelegateHolder(SerializationInfo info, StreamingContext context)
				: base(info, context)
			{
				this.AppId = info.GetUInt32("AppId");
			}

			public override void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				// The base fields are written first into the same SerializationInfo, which matches
				// the protected constructor: it chains to base before reading AppId.
				base.GetObjectData (info, context);
				info.AddValue("AppId", this.AppId);
			}

            public override string ToString()
            {
                // Reading Delegate can deserialize the entry here, so ToString may throw
                // SerializationException.
                string methodType = this.Delegate.Method.DeclaringType.Name + "." + this.Delegate.Method.Name;
                if(this.Delegate.Target != null)
                {
                    methodType = methodType + "[" + this.Delegate.Target.ToString() + "]";
                }
                return "AppId:" + this.AppId.ToString() + "; Target:" + methodType;
            }
		}


		/// <summary>
		/// An entry's position is the index handed out by GetIndexFor, so entries are only
		/// appended. A longer copy of the list extends a shorter one entry for entry.
		/// </summary>
		private List<DelegateHolder> innerList;
		/// <summary>
		/// Maps each delegate to its slot in innerList. It is only rebuilt locally and is never
		/// part of the serialized data.
		/// </summary>
		private Dictionary<Delegate, int> methodToIndexMap;
		/// <summary>
		/// This map and the one below stay null until the first entry for any appId is seen.
		/// Readers treat null the same as a missing key.
		/// </summary>
		private Dictionary<uint, Serializer> appIdToSerializerMap;
		private Dictionary<uint, Deserializer> appIdToDeserializerMap;

		public MethodList()
		{
			this.innerList = new List<DelegateHolder>();
			this.methodToIndexMap = new Dictionary<Delegate, int>();

			// This ensures we always have at least 1 entry.
            object throwAway = new object();
            // The placeholder goes only into innerList, not into methodToIndexMap, so a fresh list
            // has Count 1 and the first delegate added gets index 1.
            this.innerList.Add(new DelegateHolder(new Func<int>(throwAway.GetHashCode)));
		}

		/// <summary>
		/// Only innerList is restored here. The maps are filled in OnDeserialization, after the
		/// whole graph, including every holder, has been deserialized.
		/// </summary>
		protected MethodList(SerializationInfo info, StreamingContext context)
		{
			this.innerList = (List<DelegateHolder>)info.GetValue("innerList", typeof(List<DelegateHolder>));
			this.methodToIndexMap = new Dictionary<Delegate, int>();
		}

		void IDeserializationCallback.OnDeserialization (object sender)
		{
			// Entries are replayed in order, so a later entry for an appId overwrites an earlier
			// one and a removal marker clears both maps. An entry whose delegate fails to load is
			// skipped but still occupies its slot.
			for(int ii = 0; ii < this.innerList.Count; ii++)
			{
				try
				{
					AddMethodToLocalMaps (ii, this.innerList[ii]);
				}
				catch(SerializationException)
				{
				}
			}
		}

		void ISerializable.GetObjectData (SerializationInfo info, StreamingContext context)
		{
			info.AddValue("innerList", this.innerList);
		}

		private void DummyMethod()
		{
		}

		/// <summary>
		/// Count also serves as the list's version number, which is compared in CacheMapForVersion.
		/// </summary>
		public int Count
		{
			get
			{
				return this.innerList.Count;
			}
		}

		/// <summary>
		/// Reading an entry can deserialize its delegate on first access and throws
		/// SerializationException if that fails. Index 0 returns the placeholder from the
		/// constructor.
		/// </summary>
		public Delegate this[int methodIndex]
		{
			get
			{
				return this.innerList[methodIndex].Delegate;
			}
		}

		public Serializer GetSerializerFor(uint appId)
		{
			// It is sufficient to do the reads under the local lock.  This code
			// never changes the map itself, rather it's just using the last
			// reflection from remote.
			lock(this)
			{
				if(this.appIdToSerializerMap == null)
				{
					return null;
				}
				Serializer result;
				if(this.appIdToSerializerMap.TryGetValue(appId, out result))
				{
					return result;
				}
				return null;
			}

		}

		public Deserializer GetDeserializerFor(uint appId)
		{
			// Same function as GetSerializerFor (see comments there)
			lock(this)
			{
				if(this.appIdToDeserializerMap == null)
				{
					return null;
				}
				Deserializer result;
				if(this.appIdToDeserializerMap.TryGetValue(appId, out result))
				{
					return result;
				}
				return null;
			}
		}

		/// <summary>
		/// Gets the index for a method in local map or gets it from the persisted list as necessary.
		/// If not found, adds it to the persisted list and returns the index.
		/// </summary>
		/// <param name="method"></param>
		/// <returns></returns>
		public int GetIndexFor(Delegate method)
		{
			// This fast path holds only the instance lock. On a miss the lock is released before
			// AddToMap fetches the persisted copy, and AddToMap repeats the lookup after merging.
			lock(this)
			{
				int result;
				if(this.methodToIndexMap.TryGetValue(method, out result))
				{
					return result;
				}
			}
			// Else, do a write lock and try again.  If not found here, add it & update it.
			return AddToMap(method);
		}

		private int AddToMap(Delegate method)
		{
			using(MethodListAccessor mla = new MethodListAccessor())
			{
				// The persisted copy is fetched before the instance lock is taken, and its extra
				// tail is merged so that the new delegate lands after every entry already stored.
				// Example: with 3 local and 5 persisted entries, slots 3 and 4 are copied in, the
				// new delegate gets index 5, and the list is written back.
				MethodList cachedCopy = mla.GetMap(true);
				lock(this)
				{
					UpdateLocalListFromPersistedList(cachedCopy);

					int result;
					if(this.methodToIndexMap.TryGetValue(method, out result))
					{
						// Someone else added it while we were waiting
						return result;
					}
		
					result = AddToMap(new DelegateHolder(method));
					mla.Update(this);
					return result;
				}
			}
		}

		public void SetCustomSerialization(uint appId, Serializer serializer, Deserializer deserializer)
		{
			// Both arguments null means remove the pair for this appId; exactly one null throws.
			if(serializer == null && deserializer == null)
			{
				RemoveCustomSerialization(appId);
				return;
			}
			if(serializer == null || deserializer == null)
			{
				throw new ArgumentNullException(StringResources.ERR_SerializerAndDeserializerBothNull);
			}

			// This fast return happens only when both the stored serializer and the stored
			// deserializer equal the new ones. Any other case goes to AddToMap, which checks again
			// against the merged persisted list.
			lock(this)
			{
				if(this.appIdToSerializerMap != null)
				{
					Serializer foundSerializer;
					if(this.appIdToSerializerMap.TryGetValue(appId, out foundSerializer))
					{
						if(serializer.Equals(foundSerializer))
						{
							// Fast 'n easy ret if we already have this
							if(this.appIdToDeserializerMap != null)
							{
								Deserializer foundDeserializer;
								if(this.appIdToDeserializerMap.TryGetValue(appId, out foundDeserializer))
								{
									if(deserializer.Equals(foundDeserializer))
									{
										return;
									}
								}
							}
						}
					}
				}
			}


			// We don't have it,  or its outdatted.  Need to write lock.
			AddToMap(appId, serializer, deserializer);
		}

		
		private void AddToMap(uint appId, Serializer serializer, Deserializer deserializer)
		{
			using(MethodListAccessor mla = new MethodListAccessor())
			{
				MethodList cachedCopy = mla.GetMap(true);
				lock(this)
				{
					UpdateLocalListFromPersistedList(cachedCopy);
					bool mustUpdatePersisted = false;

					Serializer foundSerializer;
					if(this.appIdToSerializerMap != null)
					{
						if(!this.appIdToSerializerMap.TryGetValue(appId, out foundSerializer))
						{
							foundSerializer = null;
						}
					}
					else
					{
						foundSerializer = null;
					}

					// Only the half that differs is appended. Replacing just the deserializer for
					// an appId adds one entry, and a call that matches both halves after the merge
					// writes nothing back.
					if(foundSerializer == null || !serializer.Equals(foundSerializer))
					{
						// No current entry in local List. Add
						this.innerList.Add(new SerializationDelegateHolder(appId, serializer));
						if(this.appIdToSerializerMap == null)
						{
							this.appIdToSerializerMap = new Dictionary<uint, Serializer>();
						}
						this.appIdToSerializerMap[appId] = serializer;
						mustUpdatePersisted = true;
					}

					Deserializer foundDeserializer;
					if(this.appIdToDeserializerMap != null)
					{
						if(!this.appIdToDeserializerMap.TryGetValue(appId, out foundDeserializer))
						{
							foundDeserializer = null;
						}
					}
					else
					{
						foundDeserializer = null;
					}
					if(foundDeserializer == null || !deserializer.Equals(foundDeserializer))
					{
						// No current entry in local List. Add
						this.innerList.Add(new SerializationDelegateHolder(appId, deserializer));
						if(this.appIdToDeserializerMap == null)
						{
							this.appIdToDeserializerMap = new Dictionary<uint, Deserializer>();
						}
						this.appIdToDeserializerMap[appId] = deserializer;
						mustUpdatePersisted = true;
					}
					if(mustUpdatePersisted)
					{
						mla.Update(this);
					}

					return;
				}
			}
		}

		internal void RemoveCustomSerialization(uint appId)
		{
			using(MethodListAccessor mla = new MethodListAccessor())
			{
				MethodList cachedCopy = mla.GetMap(true);
				lock(this)
				{
					UpdateLocalListFromPersistedList(cachedCopy);
					bool mustUpdatePersisted = false;

					// What we are doing here is adding a null delegate to the end
					// of this MethodList.  This will cause the removal 
					// to arrive to remote machines.  We check for this null
					// delegate when the list entries are added to the local maps.
					SerializationDelegateHolder sdh = new SerializationDelegateHolder(appId, NullDelegate);
					Serializer serializer;
					if(this.appIdToSerializerMap != null)
					{
						if(this.appIdToSerializerMap.TryGetValue(appId, out serializer))
						{
							if(!NullDelegate.Equals(serializer))
							{
								this.innerList.Add(sdh);
								this.appIdToSerializerMap.Remove(appId);
								mustUpdatePersisted = true;
							}
						}
					}

					Deserializer deserializer;
					if(this.appIdToDeserializerMap != null)
					{
						if(this.appIdToDeserializerMap.TryGetValue(appId, out deserializer))
						{
							if(!NullDelegate.Equals(deserializer))
							{
								// One marker entry clears both maps on every copy, so it is
								// appended at most once. If the serializer branch already added
								// it, this branch only removes the local map entry.
								if(!mustUpdatePersisted)
								{
									this.innerList.Add(sdh);
								}
								this.appIdToDeserializerMap.Remove(appId);
								mustUpdatePersisted = true;
							}
						}
					}
					if(mustUpdatePersisted)
					{
						mla.Update(this);
					}

					return;
				}
			}
		}

		/// <summary>
		/// Assumes persistedList begins with the same entries as this list, so only its extra tail
		/// is copied. Example: with 4 local and 7 persisted entries, slots 4, 5 and 6 are appended.
		/// Each holder is added before its delegate is read, so a failing entry still takes its
		/// slot and later indexes stay aligned.
		/// </summary>
		private void UpdateLocalListFromPersistedList(MethodList persistedList)
		{
			// We know where to start based on what we have here
			// and where to stop based on the persisted list.
			for(int ii = this.innerList.Count; ii < persistedList.Count; ii++)
			{
				try
				{
					DelegateHolder dh = persistedList.innerList[ii];
					this.innerList.Add(dh);
					AddMethodToLocalMaps(ii, dh);
				}
				catch(SerializationException)
				{
				}
			}
		}

		private void AddMethodToLocalMaps (int slot, DelegateHolder holder)
		{
			Delegate method = holder.Delegate;
			// The indexer is used rather than Add, so replaying a delegate that is already mapped
			// points it at the newer slot instead of throwing.
			this.methodToIndexMap[method] = slot;
			
			// Check for existence of serializer slots for this delegate
			SerializationDelegateHolder serializationHolder = holder as SerializationDelegateHolder;
			if(serializationHolder != null)
			{
				uint appId = serializationHolder.AppId;
				if(method.Equals(NullDelegate))
				{
					// This is just a custom-serialization removal
					if(this.appIdToSerializerMap != null)
					{
						this.appIdToSerializerMap.Remove(appId);
					}
					if(this.appIdToDeserializerMap != null)
					{
						this.appIdToDeserializerMap.Remove(appId);
					}
				}
				else
				{
					// The comparison is on the exact type. Only a delegate whose own type is
					// Serializer or Deserializer reaches the appId maps; any other delegate type
					// only gets an index.
					if(method.GetType() == typeof(Serializer))
					{
						if(this.appIdToSerializerMap == null)
						{
							this.appIdToSerializerMap = new Dictionary<uint, Serializer>();
						}
						this.appIdToSerializerMap[appId] = (Serializer)method;
					}
					else if(method.GetType() == typeof(Deserializer))
					{
						if(this.appIdToDeserializerMap == null)
						{
							this.appIdToDeserializerMap = new Dictionary<uint, Deserializer>();
						}
						this.appIdToDeserializerMap[appId] = (Deserializer)method;
					}
				}
			}
		}

		private int AddToMap(DelegateHolder holder)
		{
			this.innerList.Add(holder);
			int result = this.innerList.Count - 1;
			// Add throws on a delegate that is already mapped, so callers look it up first. The
			// returned index is the new last slot.
			this.methodToIndexMap.Add(holder.Delegate, result);
			return result;
		}

		private static void Log(string msg)
		{
            MethodInvocationCallbackHelper.Log(msg);
		}

		private delegate void NullMarkerDelegate();
	}

	/// <summary>
	/// Accessor for the shared method list stored under MethodListKey. Each map it reads or writes
	/// also becomes the process-wide map held in _cachedMap.
	/// </summary>
	internal class MethodListAccessor : InvokeObjectAccessor
	{
		public MethodListAccessor()
            : base(MethodInvocationCallbackHelper.MethodListKey, new TimeSpan(0, DataAccessor.InfiniteTimeout, 0), null, null) 
		{
			// The most common case is to simply use the cached map.
			this.AllowCaching = true;
		}

		/// <summary>
		/// GetMap and Update replace this reference; nothing here changes the map it points to.
		/// </summary>
		private static MethodList _cachedMap = null;
		private static object _lock = new object();

		public static MethodList GetCachedMap()
		{
			// The field is copied to a local so the null check and the return use the same
			// reference even if another thread replaces the field between them.
			MethodList cachedMap = _cachedMap;
			if(cachedMap != null)
			{
				return cachedMap;
			}
			using(MethodListAccessor mla = new MethodListAccessor())
			{
				return mla.GetMap(false);
			}
		}

		public static void CacheMapForVersion(int version)
		{
			MethodList cachedMap = GetCachedMap();
			// A map with at least version entries already holds every index below that version.
			// Example: version 12 with a cached Count of 10 forces a fresh read, which GetMap also
			// caches, and if the store still has fewer than 12 entries this throws.
			if(cachedMap.Count >= version)
			{
				return;
			}
			using(MethodListAccessor mla = new MethodListAccessor())
			{
				cachedMap = mla.GetMap(false);
				if(cachedMap.Count < version)
				{
					throw new InvalidOperationException(string.Format("Requested methodListVersion {0} greater than version in store {1}", version, cachedMap.Count));
				}
			}
		}

		public MethodList GetMap(bool withLock)
		{
			MethodList result = base.GetOrCreateObject<MethodList>(withLock);
			_cachedMap = result;
			return result;
		}

		public override void Update (object cachedObject, byte[] bytes, int offset, int count, bool unlock)
		{
			base.Update(cachedObject, bytes, offset, count, unlock);
			// The exact type check means only MethodList writes replace the cached map.
			if(cachedObject.GetType() == typeof(MethodList))
			{
				_cachedMap = (MethodList)cachedObject;
			}
		}
	}

	/// <summary>
	/// This struct has no fields, so it serializes to nothing. Every instance, including a
	/// deserialized one, equals Value under default struct equality.
	/// </summary>
	[Serializable]
	internal struct SydavanNull : ISerializable
	{
		public static readonly SydavanNull Value = new SydavanNull();

		private SydavanNull(SerializationInfo info, StreamingContext context)
		{
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{

		}
	}

	/// <summary>
	/// Same empty layout as SydavanNull, but a distinct type, so the two values can be told apart
	/// by type.
	/// </summary>
	[Serializable]
	internal struct SydavanPseudoObject : ISerializable
	{
        public static readonly SydavanPseudoObject Value = new SydavanPseudoObject();

		private SydavanPseudoObject(SerializationInfo info, StreamingContext context)
		{
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{

		}
    }

    /// <summary>
    /// This is a semantic wrapper for InvokeObjectAccessor.
    /// </summary>
    internal class InvokeParamObjectAccessor : InvokeObjectAccessor
    {
        private bool isDisposed;
        /// <summary>
        /// isCreated is set only by OnCreated. Dispose deletes the stored object only when this
        /// flag and deleteWhenDisposed are both set.
        /// </summary>
        private bool isCreated;
        private bool deleteWhenDisposed;
        private InvokeParamHolder paramHolder;

        /// <summary>
        /// Constructor for locally-generated InvokeParam transission.
        /// </summary>
        /// <param name="paramHolder"></param>
        /// <param name="deleteWhenDisposed"></param>
        /// <param name="newObjectTimeout"></param>
        /// <param name="serializer"></param>
        /// <param name="deserializer"></param>
        public InvokeParamObjectAccessor(InvokeParamHolder paramHolder, bool deleteWhenDisposed, TimeSpan newObjectTimeout,
                                         Serializer serializer, Deserializer deserializer)
                : base(paramHolder.Key, newObjectTimeout, serializer, deserializer)
        {
            this.paramHolder = paramHolder;
            this.deleteWhenDisposed = deleteWhenDisposed;

            this.LockWhenReading = false;
            this.AllowCaching = false;
        }

        /// <summary>
        /// Creates the first copy of the object in SS when the param is held as raw bytes.
        /// </summary>
        /// <param name="tempObject"></param>
        internal override void Create(object tempObject)
        {
            // Only RawBytes parameters are written to the store. For Object parameters nothing is
            // created, and ReadObject returns paramHolder.Value directly.
            if (this.paramHolder.ParamLocation == InvokeParamLocation.RawBytes)
            {
                Create(base.NewObjectCreateInfo, tempObject);
            }
        }

        /// <summary>
        /// The argument is not used; Create() works from the holder that was passed to the
        /// constructor.
        /// </summary>
        internal void Create(InvokeParamHolder paramHolder)
        {
            Create();
        }

        internal void Create()
        {
            if (this.paramHolder.ParamLocation == InvokeParamLocation.RawBytes)
            {
                Create(base.NewObjectCreateInfo, this.paramHolder.SerializedBytes, 0,
                       this.paramHolder.SerializedBytes.Length, false);
            }
        }

        public override object ReadObject()
        {
            if (this.paramHolder.ParamLocation == InvokeParamLocation.Object)
            {
                return this.paramHolder.Value;
            }
            else
            {
                return base.ReadObject();
            }
        }

        /// <summary>
        /// Object-held parameters skip the store, so objectMustExist only affects the RawBytes
        /// path.
        /// </summary>
        public override object ReadObject(bool objectMustExist)
        {
            if (this.paramHolder.ParamLocation == InvokeParamLocation.Object)
            {
                return this.paramHolder.Value;
            }
            else
            {
                return base.ReadObject(objectMustExist);
            }
        }

        protected override void OnCreated ()
        {
            this.isCreated = true;
            base.OnCreated ();
        }

        /// <summary>
        /// The stored object is deleted at most once: isDisposed stops a second Dispose call from
        /// deleting again. When isDisposing is false nothing is deleted, and the finally block runs
        /// base.Dispose even if Delete throws.
        /// </summary>
        protected override void Dispose (bool isDisposing)
        {
            try
            {
                if (isDisposing)
                {
                    if (!this.isDisposed)
                    {
                        this.isDisposed = true;
                        if (this.isCreated && this.deleteWhenDisposed)
                        {
                            base.Delete();
                        }
                    }
                }
            }
            finally
            {
                base.Dispose (isDisposing);
            }
        }
    }
}
