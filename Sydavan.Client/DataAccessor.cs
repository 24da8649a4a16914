namespace Sydavan.Client {
   using System;
   using System.IO;
   using System.Runtime.Serialization.Formatters.Binary;
   using System.Threading;
   using System.Threading.Tasks;
   using Sydavan.Client.QuerySupport;
   using Sydavan.StateServer;

   /// <summary>
   /// Reads, writes, locks and deletes one stored object, the one its key names. An accessor is
   /// the holder of the locks it takes: OnLocked, OnUnlocked and OnLockRefreshed fire as it
   /// gains, loses or renews one. The asynchronous members name the holder with a LockTicket
   /// instead. Subclasses choose the serialization and hook the read, create and update steps.
   /// </summary>
   [Serializable]
   public class DataAccessor : IDisposable {

      /// <summary>
      /// Timeout, in minutes, of an object that never expires.
      /// </summary>
      public const Int32 InfiniteTimeout = 0;

      private static readonly DataAccessorFactory _factory = new DataAccessorFactory();

      private readonly StateServerKey _key;
      private Boolean _lockWhenReading;
      private Boolean _allowCaching;
      private Boolean _isLocked;
      [NonSerialized]
      private Int64 _owner;

#region Constructors

      public DataAccessor(StateServerKey key) : this(key, false) {}

      public DataAccessor(StateServerKey key, Boolean lockWhenReading) : this(key, lockWhenReading, false) {}

      /// <summary>
      /// The grid stand-in keeps no compressed objects, so there is nothing to decompress.
      /// </summary>
      public DataAccessor(StateServerKey key, Boolean lockWhenReading, Boolean autoDecompressData) {
         _key = key;
         _lockWhenReading = lockWhenReading;
      }

#endregion

#region Static Members

      /// <summary>
      /// Every event the grid raises for an app id registered with
      /// StateServerKey.RegisterForEvents: expiry, removal, a failed dependency and the timed
      /// backing-store events.
      /// </summary>
      public static event EventHandler<ObjectExpiredEventArgs> ObjectExpired;

      public static DataAccessorFactory DataAccessorFactory {
         get { return _factory; }
      }

      /// <summary>
      /// How many grid requests the client runs at once.
      /// </summary>
      public static Int32 ConcurrentRequests {
         get { return 16; }
      }

      /// <summary>
      /// An accessor of the type the key's TypeIndex names.
      /// </summary>
      public static DataAccessor CreateDataAccessor(StateServerKey key) {
         return _factory.Create(key);
      }

      public static DataAccessor CreateDataAccessor(StateServerKey key, Boolean lockWhenReading) {
         DataAccessor accessor = _factory.Create(key);
         accessor.LockWhenReading = lockWhenReading;
         return accessor;
      }

      /// <summary>
      /// Deletes every object of an app id, and its named map or MapReduce entries.
      /// </summary>
      public static void ClearObjects(UInt32 appId) {
         Grid.Clear(appId);
         MapStore.Clear(appId);
      }

      public static void SerializeWithDefaultSerializer(Stream stream, Object obj) {
         new BinaryFormatter().Serialize(stream, obj);
      }

      /// <summary>
      /// An empty stream gives null.
      /// </summary>
      public static Object DeserializeWithDefaultSerializer(Stream stream) {
         if (stream.Length == 0) {
            return null;
         }
         return new BinaryFormatter().Deserialize(stream);
      }

      /// <summary>
      /// Raises one grid event; true when the listener chose to keep an expiring object.
      /// </summary>
      internal static Boolean RaiseGridEvent(StateServerKey key, StateServerEventCode code) {
         EventHandler<ObjectExpiredEventArgs> handler = ObjectExpired;
         if (handler == null) {
            return false;
         }
         ObjectExpiredEventArgs args = new ObjectExpiredEventArgs(key, code);
         handler(null, args);
         return args.ObjectDisposition == NamedCacheObjDisposition.Save;
      }

#endregion

#region Properties

      public StateServerKey Key {
         get { return _key; }
      }

      /// <summary>
      /// Lets reads be served from the client cache while the grid holds the cached version.
      /// </summary>
      public Boolean AllowCaching {
         get { return _allowCaching; }
         set { _allowCaching = value; }
      }

      /// <summary>
      /// Makes ReadObject(bool) lock the object it reads.
      /// </summary>
      public Boolean LockWhenReading {
         get { return _lockWhenReading; }
         set { _lockWhenReading = value; }
      }

      /// <summary>
      /// True while this accessor holds the object's lock.
      /// </summary>
      public Boolean IsLocked {
         get { return _isLocked; }
      }

      private Int64 Owner {
         get {
            if (_owner == 0) {
               _owner = Grid.NewOwner();
            }
            return _owner;
         }
      }

#endregion

#region Put, Create and Update

      /// <summary>
      /// Creates, replaces or updates the object by the rules of putParams.PutOptions, and writes
      /// the new version back into putParams.ObjectVersion. Without bytes the object is
      /// serialized with Serialize.
      /// </summary>
      public virtual PutResult Put(PutParams putParams, Object obj, Byte[] bytes, Int32 offset, Int32 count) {
         Boolean locked;
         Boolean wasLocked = _isLocked;
         Int32 version = PutToGrid(obj, bytes, offset, count, putParams.PutOptions, putParams.CreateInfo, putParams.ObjectMetadata,
            putParams.PropertyCollection, Owner, putParams.ObjectVersion, out locked);
         putParams.ObjectVersion = version;
         SetLocked(locked, wasLocked && locked && (putParams.PutOptions & PutOptions.Lock) != 0);
         return new PutResult(version);
      }

      public PutResult Put(PutParams putParams, Object obj) {
         return Put(putParams, obj, null, 0, 0);
      }

      /// <summary>
      /// Creates the object, or replaces it when it exists.
      /// </summary>
      public void Put(CreateInfo createInfo, Object obj, ObjectMetadata metadata) {
         Put(new PutParams { CreateInfo = createInfo, ObjectMetadata = metadata, PutOptions = PutOptions.None }, obj);
      }

      /// <summary>
      /// Creates the object; ObjectExistsException when it exists.
      /// </summary>
      public virtual void Create(CreateInfo createInfo, Object obj, Byte[] bytes, Int32 offset, Int32 count, Boolean leaveLocked) {
         OnCreating();
         Put(new PutParams { CreateInfo = createInfo, PutOptions = leaveLocked ? PutOptions.AllowCreate | PutOptions.Lock : PutOptions.AllowCreate },
            obj, bytes, offset, count);
         OnCreated();
      }

      public void Create(CreateInfo createInfo, Byte[] bytes, Int32 offset, Int32 count, Boolean leaveLocked) {
         Create(createInfo, bytes, bytes, offset, count, leaveLocked);
      }

      public virtual void Create(CreateInfo createInfo, Object obj) {
         Create(createInfo, obj, false);
      }

      public virtual void Create(CreateInfo createInfo, Object obj, Boolean lockAfterCreating) {
         Create(createInfo, obj, null, 0, 0, lockAfterCreating);
      }

      /// <summary>
      /// Replaces an existing object; ObjectNotFoundException when it is missing. A lock this
      /// accessor holds is kept unless unlock is set.
      /// </summary>
      public virtual void Update(Object obj, Byte[] bytes, Int32 offset, Int32 count, Boolean unlock) {
         PutOptions options = PutOptions.AllowUpdate;
         if (IsLocked) {
            options |= unlock ? PutOptions.Unlock : PutOptions.NoRelease;
         }
         OnUpdating();
         Put(new PutParams { PutOptions = options }, obj, bytes, offset, count);
         OnUpdated();
      }

      public virtual void Update(Object obj) {
         Update(obj, true);
      }

      public virtual void Update(Object obj, Boolean unlockAfterUpdate) {
         Update(obj, null, 0, 0, unlockAfterUpdate);
      }

#endregion

#region Read

      public virtual Object ReadObject() {
         return ReadObject(true);
      }

      /// <summary>
      /// Reads the object, locking it when LockWhenReading is set. A missing object gives null
      /// unless objectMustExist, which makes it an ObjectNotFoundException.
      /// </summary>
      public virtual Object ReadObject(Boolean objectMustExist) {
         ReadOptions options = ReadOptions.AllowCaching;
         if (LockWhenReading) {
            options |= ReadOptions.Lock;
         }
         if (!objectMustExist) {
            options |= ReadOptions.IgnoreNotFound;
         }
         ReadResult readResult;
         return ReadObject(options, out readResult);
      }

      /// <summary>
      /// Reads and deserializes the object. A missing object gives null when the options include
      /// Metadata, IgnoreNotFound or IncrementalRead, and ObjectNotFoundException otherwise; an
      /// object locked by another holder gives ObjectLockedException for a locking read, or a
      /// Locked status with ReturnLocked.
      /// </summary>
      public virtual Object ReadObject(ReadOptions readOptions, out ReadResult readResult) {
         return ReadObject(readOptions, 0, out readResult);
      }

      /// <summary>
      /// Reads the object expected at version; readResult.IsStale tells that the grid holds
      /// another version, and a missing object is reported in readResult.Status.
      /// </summary>
      public Object ReadObject(ReadOptions readOptions, Int32 version, out ReadResult readResult) {
         OnReading();
         if (version != 0) {
            readOptions |= ReadOptions.IgnoreNotFound;
         }
         Boolean useCache = AllowCaching && (readOptions & ReadOptions.AllowCaching) != 0;
         CacheEntry entry = useCache ? ClientCache.Instance[_key] : null;
         Byte[] bytes;
         Int32 storedVersion;
         Boolean notModified;
         ExtendedObjectMetadata metadata;
         Int32 status = ReadFromGrid(readOptions, Owner, true, entry == null ? 0 : (Int32)entry.ObjectVersion,
            out bytes, out storedVersion, out notModified, out metadata);
         if (status != 0) {
            readResult = new ReadResult((StateServerResult)status);
            return null;
         }
         Boolean stale = version != 0 && version != storedVersion;
         if (notModified) {
            readResult = new ReadResult(StateServerResult.OK, entry.CachedObject, storedVersion, (Int32)entry.ObjectSize, stale);
            return entry.CachedObject;
         }
         readResult = new ReadResult(StateServerResult.OK, bytes, storedVersion, stale);
         Object obj = Deserialize(new MemoryStream(bytes, false));
         if (useCache) {
            ClientCache.Instance.Add(_key, obj, (UInt32)storedVersion, (UInt32)bytes.Length);
         }
         return obj;
      }

      /// <summary>
      /// Reads the object's bytes without deserializing them. A missing or locked object is
      /// reported in the status rather than thrown.
      /// </summary>
      public virtual ReadResult Read(ReadOptions options) {
         Byte[] bytes;
         Int32 version;
         Boolean notModified;
         ExtendedObjectMetadata metadata;
         Int32 status = ReadFromGrid(options | ReadOptions.IgnoreNotFound | ReadOptions.ReturnLocked, Owner, true, 0,
            out bytes, out version, out notModified, out metadata);
         return new ReadResult(status == 0 ? StateServerResult.OK : (StateServerResult)status, bytes, version, false);
      }

      /// <summary>
      /// Reads the object's metadata. A missing object gives the ObjectNoExist status, the
      /// Removed status with UnloadImageIfRemoved, or ObjectNotFoundException with MetadataOnly.
      /// </summary>
      public ReadMetadataResult ReadMetadata(ReadOptions readOptions) {
         return ReadMetadata(readOptions, Owner, true);
      }

      /// <summary>
      /// Replaces the index values of the object's metadata, and releases this accessor's lock
      /// when unlock is set.
      /// </summary>
      public void UpdateMetadata(ObjectMetadata metadata, Boolean unlock) {
         Boolean locked;
         CheckStatus("update metadata", Grid.UpdateMetadata(_key, metadata, unlock, Owner, out locked));
         SetLocked(locked, false);
      }

#endregion

#region Delete and Locks

      /// <summary>
      /// Deletes the object; ObjectNotFoundException when it is missing.
      /// </summary>
      public void Delete() {
         Delete(DeleteOptions.None);
      }

      public DeleteResult Delete(DeleteOptions options) {
         return Delete(options, Owner, 0, true);
      }

      /// <summary>
      /// Locks the object for this accessor, or refreshes the lock it holds. With throwOnError a
      /// missing or locked object throws; without, its status comes back.
      /// </summary>
      public virtual StateServerResult AcquireOrUpdateLock(Boolean throwOnError) {
         Boolean refreshed;
         Int32 status = Grid.Lock(_key, Owner, out refreshed);
         if (status == 0) {
            SetLocked(true, refreshed);
            return StateServerResult.Success;
         }
         if (!throwOnError) {
            return status == Grid.NotFound || status == Grid.Locked ? (StateServerResult)status : StateServerResult.FAILURE;
         }
         throw StateServerException.GetException("lock", status, _key.ToString());
      }

      /// <summary>
      /// Releases this accessor's lock; ObjectLockedException when another holder has it,
      /// ObjectNotFoundException when the object is gone.
      /// </summary>
      public virtual void ReleaseLock() {
         Int32 status = Grid.Unlock(_key, Owner);
         SetLocked(false, false);
         CheckStatus("unlock", status);
      }

      internal virtual void ReleaseLockFromDispose() {
         if (_isLocked) {
            try {
               ReleaseLock();
            } catch (StateServerException) {
            }
         }
      }

      public void Dispose() {
         Dispose(true);
         GC.SuppressFinalize(this);
      }

      protected virtual void Dispose(Boolean disposing) {
         if (disposing) {
            ReleaseLockFromDispose();
         }
      }

#endregion

#region Asynchronous Members

      internal virtual Task<AsyncPutResult> PutAsync(AsyncPutParams putParams, Object obj, Byte[] bytes, Int32 offset, Int32 count,
         CancellationToken cancellationToken = default(CancellationToken)) {
         Int64 owner = TicketOwner(putParams.LockTicket, (putParams.PutOptions & PutOptions.Lock) != 0);
         Boolean locked;
         Int32 version = PutToGrid(obj, bytes, offset, count, putParams.PutOptions, putParams.CreateInfo, putParams.ObjectMetadata,
            putParams.PropertyCollection, owner, putParams.ObjectVersion.IsValidVersion ? (Int32)putParams.ObjectVersion : 0, out locked);
         putParams.ObjectVersion = new ObjectVersion(version);
         return Task.FromResult(new AsyncPutResult(new ObjectVersion(version), locked ? new LockTicket(owner) : default(LockTicket)));
      }

      public Task<AsyncPutResult> PutAsync(AsyncPutParams putParams, Object obj, CancellationToken cancellationToken) {
         return PutAsync(putParams, obj, null, 0, 0, cancellationToken);
      }

      public Task<AsyncReadObjectResult> ReadObjectAsync(ReadOptions readOptions, LockTicket lockTicket, CancellationToken cancellationToken) {
         Int64 owner = TicketOwner(lockTicket, (readOptions & ReadOptions.Lock) != 0);
         Byte[] bytes;
         Int32 version;
         Boolean notModified;
         ExtendedObjectMetadata metadata;
         Int32 status = ReadFromGrid(readOptions, owner, false, 0, out bytes, out version, out notModified, out metadata);
         if (status != 0) {
            return Task.FromResult(new AsyncReadObjectResult(null, new ReadResult((StateServerResult)status), default(LockTicket)));
         }
         Object obj = Deserialize(new MemoryStream(bytes, false));
         LockTicket ticket = (readOptions & ReadOptions.Lock) != 0 ? new LockTicket(owner) : lockTicket;
         return Task.FromResult(new AsyncReadObjectResult(obj, new ReadResult(StateServerResult.OK, bytes, version, false), ticket));
      }

      public Task<AsyncReadMetadataResult> ReadMetadataAsync(ReadOptions readOptions, LockTicket lockTicket, CancellationToken cancellationToken) {
         Int64 owner = TicketOwner(lockTicket, (readOptions & ReadOptions.Lock) != 0);
         ReadMetadataResult result = ReadMetadata(readOptions, owner, false);
         LockTicket ticket = (readOptions & ReadOptions.Lock) != 0 && result.Status == StateServerResult.OK ? new LockTicket(owner) : lockTicket;
         return Task.FromResult(new AsyncReadMetadataResult(result, ticket));
      }

      public Task<DeleteResult> DeleteAsync(DeleteOptions options, ObjectVersion version, LockTicket lockTicket, CancellationToken cancellationToken) {
         return Task.FromResult(Delete(options, lockTicket.Id, version.IsValidVersion ? (Int32)version : 0, false));
      }

      public Task<AsyncLockResult> AcquireOrUpdateLockAsync(Boolean throwOnError, LockTicket lockTicket, CancellationToken cancellationToken) {
         Int64 owner = TicketOwner(lockTicket, true);
         Boolean refreshed;
         Int32 status = Grid.Lock(_key, owner, out refreshed);
         if (status != 0 && throwOnError) {
            throw StateServerException.GetException("lock", status, _key.ToString());
         }
         return Task.FromResult(status == 0
            ? new AsyncLockResult(StateServerResult.Success, new LockTicket(owner))
            : new AsyncLockResult((StateServerResult)status, lockTicket));
      }

      public Task ReleaseLockAsync(LockTicket lockTicket, CancellationToken cancellationToken) {
         CheckStatus("unlock", Grid.Unlock(_key, lockTicket.Id));
         return Task.FromResult(0);
      }

      public Task UpdateMetadataAsync(ObjectMetadata metadata, Boolean unlock, LockTicket lockTicket, CancellationToken cancellationToken) {
         Boolean locked;
         CheckStatus("update metadata", Grid.UpdateMetadata(_key, metadata, unlock, lockTicket.Id, out locked));
         return Task.FromResult(0);
      }

#endregion

#region Serialization and Hooks

      protected virtual void Serialize(Stream stream, Object obj) {
         SerializeWithDefaultSerializer(stream, obj);
      }

      protected virtual Object Deserialize(Stream stream) {
         return DeserializeWithDefaultSerializer(stream);
      }

      /// <summary>
      /// Serializes with this accessor's own, possibly custom, serializer.
      /// </summary>
      internal void InternalSerialize(Stream stream, Object obj) {
         Serialize(stream, obj);
      }

      protected virtual void OnLocked() {}

      protected virtual void OnUnlocked() {}

      protected virtual void OnLockRefreshed() {}

      protected virtual void OnReading() {}

      protected virtual void OnUpdating() {}

      protected virtual void OnUpdated() {}

      protected virtual void OnCreating() {}

      protected virtual void OnCreated() {}

#endregion

#region Private Methods

      /// <summary>
      /// Puts the object's bytes for owner; the new version. With AllowCaching the client cache
      /// keeps the stored object at that version, else its copy is forgotten.
      /// </summary>
      private Int32 PutToGrid(Object obj, Byte[] bytes, Int32 offset, Int32 count, PutOptions options, CreateInfo createInfo,
         ObjectMetadata metadata, PropertySpecCollection properties, Int64 owner, Int32 expectedVersion, out Boolean locked) {
         Int32 version;
         Byte[] data = GetBytes(obj, bytes, offset, count);
         CheckStatus("put", Grid.Put(_key, data, options, createInfo, metadata, properties, owner,
            expectedVersion, out version, out locked));
         if (AllowCaching) {
            ClientCache.Instance.Add(_key, obj, (UInt32)version, (UInt32)data.Length);
         } else {
            ClientCache.Instance.Remove(_key);
         }
         return version;
      }

      private Byte[] GetBytes(Object obj, Byte[] bytes, Int32 offset, Int32 count) {
         if (bytes == null) {
            MemoryStream stream = new MemoryStream();
            Serialize(stream, obj);
            return stream.ToArray();
         }
         Byte[] data = new Byte[count];
         Array.Copy(bytes, offset, data, 0, count);
         return data;
      }

      /// <summary>
      /// Reads from the grid and maps its status: 0 for the object, NotFound or Locked when the
      /// options allow them to be reported, an exception otherwise.
      /// </summary>
      private Int32 ReadFromGrid(ReadOptions options, Int64 owner, Boolean track, Int32 knownVersion, out Byte[] bytes,
         out Int32 version, out Boolean notModified, out ExtendedObjectMetadata metadata) {
         Boolean locked, refreshed;
         Int32 status = Grid.Read(_key, options, owner, knownVersion, out bytes, out version, out notModified, out metadata, out locked, out refreshed);
         if (status == Grid.NotFound && (options & (ReadOptions.Metadata | ReadOptions.IgnoreNotFound | ReadOptions.IncrementalRead)) != 0) {
            return status;
         }
         if (status == Grid.Locked && (options & ReadOptions.ReturnLocked) != 0) {
            return status;
         }
         CheckStatus("read", status);
         if (track) {
            SetLocked(locked, refreshed);
         }
         return 0;
      }

      private ReadMetadataResult ReadMetadata(ReadOptions readOptions, Int64 owner, Boolean track) {
         Byte[] bytes;
         Int32 version;
         Boolean notModified, locked, refreshed;
         ExtendedObjectMetadata metadata;
         Int32 status = Grid.Read(_key, readOptions | ReadOptions.MetadataOnly, owner, 0, out bytes, out version, out notModified,
            out metadata, out locked, out refreshed);
         if (status == Grid.NotFound && (readOptions & ReadOptions.UnloadImageIfRemoved) != 0) {
            return new ReadMetadataResult(StateServerResult.Removed, null);
         }
         if (status == Grid.NotFound && (readOptions & ReadOptions.MetadataOnly) == 0) {
            return new ReadMetadataResult(StateServerResult.ObjectNoExist, null);
         }
         if (status == Grid.Locked && (readOptions & ReadOptions.ReturnLocked) != 0) {
            return new ReadMetadataResult(StateServerResult.Locked, null);
         }
         CheckStatus("read metadata", status);
         if (track) {
            SetLocked(locked, refreshed);
         }
         return new ReadMetadataResult(StateServerResult.OK, metadata);
      }

      private DeleteResult Delete(DeleteOptions options, Int64 owner, Int32 version, Boolean track) {
         Int32 status = Grid.Delete(_key, options, owner, version);
         if (status == Grid.NotFound && (options & (DeleteOptions.AllowMissingObject | DeleteOptions.ForceDelete)) != 0) {
            return DeleteResult.ObjectNoExist;
         }
         CheckStatus("delete", status);
         ClientCache.Instance.Remove(_key);
         if (track) {
            SetLocked(false, false);
         }
         return DeleteResult.Success;
      }

      /// <summary>
      /// The owner a ticket stands for; a lock asked for without a ticket gets a new one.
      /// </summary>
      private static Int64 TicketOwner(LockTicket lockTicket, Boolean locking) {
         return lockTicket.Id == 0 && locking ? Grid.NewOwner() : lockTicket.Id;
      }

      private void SetLocked(Boolean locked, Boolean refreshed) {
         Boolean wasLocked = _isLocked;
         _isLocked = locked;
         if (locked && !wasLocked) {
            OnLocked();
         } else if (!locked && wasLocked) {
            OnUnlocked();
         } else if (locked && refreshed) {
            OnLockRefreshed();
         }
      }

      private void CheckStatus(String op, Int32 status) {
         if (status != 0) {
            throw StateServerException.GetException(op, status, _key.ToString());
         }
      }

#endregion

   }
}
