// Stand-in for the StateServer data grid: the grid service and its native client library cannot
// be had here, so this in-process store does their work for the library's data-access core. It
// keeps process-wide state and uses no network.
namespace Sydavan.StateServer {
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using System.Threading;
   using Sydavan.Client;
   using Sydavan.Client.QuerySupport;

   /// <summary>
   /// The grid stand-in's object store. Each call answers with the grid's status code: 0 for
   /// success, -108 the object exists, -109 not found, -110 a read-through load is pending, -111
   /// the version does not match, -112 locked by another holder, -120 not authorized. A lock is
   /// held by an owner id (a DataAccessor or a LockTicket) and lapses on its own after
   /// LockTimeout. A sweep, twice a second, expires objects, lapses locks, and raises the events
   /// that RegisterForEvents asked for.
   /// </summary>
   internal static class Grid {

      internal const Int32 ObjectExists = -108;
      internal const Int32 NotFound = -109;
      internal const Int32 ReadThroughPending = -110;
      internal const Int32 VersionMismatch = -111;
      internal const Int32 Locked = -112;
      internal const Int32 NotAuthorized = -120;

      internal static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(90);
      private static readonly TimeSpan StubLifetime = TimeSpan.FromMinutes(5);
      private static readonly TimeSpan ReadThroughWait = TimeSpan.FromSeconds(1);
      private const Int32 SweepIntervalMs = 500;

      private static readonly Object Sync = new Object();
      private static readonly Dictionary<UInt32, Dictionary<StateServerKey, GridObject>> _apps = new Dictionary<UInt32, Dictionary<StateServerKey, GridObject>>();
      private static readonly Dictionary<UInt32, Int32> _eventRegistrations = new Dictionary<UInt32, Int32>();
      private static readonly HashSet<UInt32> _readThroughApps = new HashSet<UInt32>();
      private static readonly HashSet<UInt32> _appsWithBackingStore = new HashSet<UInt32>();
      private static readonly Dictionary<UInt32, RemoteStoreCollection> _remoteStores = new Dictionary<UInt32, RemoteStoreCollection>();
      private static readonly Dictionary<UInt32, Byte[]> _logins = new Dictionary<UInt32, Byte[]>();
      private static readonly Queue<KeyValuePair<StateServerKey, StateServerEventCode>> _pendingEvents = new Queue<KeyValuePair<StateServerKey, StateServerEventCode>>();
      private static Func<StateServerKey, StateServerEventCode, Boolean> _eventSink;
      private static Int64 _lastOwner;
      /// <summary>
      /// Versions are drawn from one sequence, so an object created again after a delete never
      /// repeats a version a client may still hold.
      /// </summary>
      private static Int32 _lastVersion;
      private static readonly Thread _sweeper = StartSweeper();

#region Owners and events

      internal static Int64 NewOwner() {
         return Interlocked.Increment(ref _lastOwner);
      }

      /// <summary>
      /// Asks for the events of an app id's objects. The sink raises one event in the client and
      /// answers true when the listener chose to keep (Save) an expiring object.
      /// </summary>
      internal static void RegisterForEvents(UInt32 appId, Func<StateServerKey, StateServerEventCode, Boolean> sink) {
         lock (Sync) {
            _eventSink = sink;
            Int32 count;
            _eventRegistrations.TryGetValue(appId, out count);
            _eventRegistrations[appId] = count + 1;
         }
      }

      internal static void UnregisterForEvents(UInt32 appId) {
         lock (Sync) {
            Int32 count;
            if (_eventRegistrations.TryGetValue(appId, out count)) {
               if (count <= 1) {
                  _eventRegistrations.Remove(appId);
               } else {
                  _eventRegistrations[appId] = count - 1;
               }
            }
         }
      }

#endregion

#region Object operations

      /// <summary>
      /// Creates, replaces or updates an object by the rules of its PutOptions. On success
      /// version is the object's new version and locked tells whether owner holds its lock.
      /// </summary>
      internal static Int32 Put(StateServerKey key, Byte[] data, PutOptions options, CreateInfo createInfo, ObjectMetadata metadata,
         Object propertyIndexes, Int64 owner, Int32 expectedVersion, out Int32 version, out Boolean locked) {
         version = 0;
         locked = false;
         Boolean mayCreate = (options & PutOptions.AllowUpdate) == 0 || (options & (PutOptions.AllowCreate | PutOptions.FailIfExists)) != 0;
         Boolean mayUpdate = (options & (PutOptions.AllowCreate | PutOptions.FailIfExists)) == 0 || (options & PutOptions.AllowUpdate) != 0;
         lock (Sync) {
            DateTime now = DateTime.UtcNow;
            Dictionary<StateServerKey, GridObject> objects = Objects(key.AppId);
            GridObject obj;
            objects.TryGetValue(key, out obj);
            if (obj != null && obj.IsStub) {
               // A loader's create replaces the pending stub; an update finds nothing.
               if (!mayCreate) {
                  return NotFound;
               }
               RemoveObject(obj);
               obj = null;
            }
            if (obj == null) {
               if (!mayCreate) {
                  return NotFound;
               }
               obj = new GridObject(key, createInfo ?? new CreateInfo(), now, false, ++_lastVersion);
               objects[key] = obj;
            } else {
               if (!mayUpdate) {
                  return ObjectExists;
               }
               if (obj.IsLockedByOther(owner, now)) {
                  return Locked;
               }
               if ((options & PutOptions.UseSpecifiedVersion) != 0 && expectedVersion != obj.Version) {
                  return VersionMismatch;
               }
               if (obj.IsLockedBy(owner, now) && ((options & PutOptions.Unlock) != 0 || (options & PutOptions.NoRelease) == 0)) {
                  obj.LockOwner = 0;
               }
               obj.Version = ++_lastVersion;
               obj.UpdateCount++;
               obj.UpdateTime = now;
               obj.TouchOnWrite(now);
               RemoveDependants(key);
            }
            obj.Bytes = (Byte[])data.Clone();
            obj.PropertyIndexes = propertyIndexes;
            if (metadata != null) {
               obj.MetadataIndexes = metadata.IndexCollection;
            }
            if ((options & PutOptions.Lock) != 0) {
               obj.LockOwner = owner;
               obj.LockExpiry = now + LockTimeout;
            }
            version = obj.Version;
            locked = obj.IsLockedBy(owner, now);
            Monitor.PulseAll(Sync);
            return 0;
         }
      }

      /// <summary>
      /// Reads an object. With ReadOptions.Lock the read also locks it for owner. When the caller
      /// already holds the object at knownVersion, notModified is set and no bytes come back. A
      /// miss leaves a pending read-through stub when the options or the app's backing-store
      /// mode ask for one, unless the reader waits for another's load (WaitForReadThrough).
      /// </summary>
      internal static Int32 Read(StateServerKey key, ReadOptions options, Int64 owner, Int32 knownVersion, out Byte[] bytes,
         out Int32 version, out Boolean notModified, out ExtendedObjectMetadata metadata, out Boolean locked, out Boolean refreshed) {
         bytes = null;
         version = 0;
         notModified = false;
         metadata = null;
         locked = false;
         refreshed = false;
         Boolean metadataOnly = (options & ReadOptions.MetadataOnly) != 0;
         lock (Sync) {
            DateTime deadline = DateTime.UtcNow + ReadThroughWait;
            while (true) {
               DateTime now = DateTime.UtcNow;
               GridObject obj = Find(key);
               if (obj == null) {
                  if (_readThroughApps.Contains(key.AppId) && !_appsWithBackingStore.Contains(key.AppId)) {
                     return ReadThroughPending;
                  }
                  if (!metadataOnly && (options & ReadOptions.WaitForReadThrough) == 0
                     && ((options & ReadOptions.LeaveStubOnNotFound) != 0 || _readThroughApps.Contains(key.AppId))) {
                     Objects(key.AppId)[key] = new GridObject(key, new CreateInfo(), now, true, ++_lastVersion);
                  }
                  return NotFound;
               }
               if (obj.IsStub) {
                  if ((options & ReadOptions.WaitForReadThrough) != 0 && now < deadline) {
                     Monitor.Wait(Sync, deadline - now);
                     continue;
                  }
                  return ReadThroughPending;
               }
               if ((options & ReadOptions.Lock) != 0) {
                  if (obj.IsLockedByOther(owner, now)) {
                     return Locked;
                  }
                  refreshed = obj.IsLockedBy(owner, now);
                  obj.LockOwner = owner;
                  obj.LockExpiry = now + LockTimeout;
               }
               locked = obj.IsLockedBy(owner, now);
               version = obj.Version;
               if (!metadataOnly) {
                  obj.ReadCount++;
                  obj.TouchOnRead(now);
                  if (knownVersion != 0 && knownVersion == obj.Version) {
                     notModified = true;
                  } else {
                     bytes = obj.Bytes;
                  }
               }
               if (metadataOnly || (options & ReadOptions.Metadata) != 0) {
                  metadata = obj.GetMetadata();
               }
               return 0;
            }
         }
      }

      /// <summary>
      /// Locks an object for owner, or refreshes the lock owner already holds.
      /// </summary>
      internal static Int32 Lock(StateServerKey key, Int64 owner, out Boolean refreshed) {
         refreshed = false;
         lock (Sync) {
            DateTime now = DateTime.UtcNow;
            GridObject obj = Find(key);
            if (obj == null) {
               return NotFound;
            }
            if (obj.IsStub) {
               return ReadThroughPending;
            }
            if (obj.IsLockedByOther(owner, now)) {
               return Locked;
            }
            refreshed = obj.IsLockedBy(owner, now);
            obj.LockOwner = owner;
            obj.LockExpiry = now + LockTimeout;
            return 0;
         }
      }

      /// <summary>
      /// Releases owner's lock. An unlocked object is left as it is.
      /// </summary>
      internal static Int32 Unlock(StateServerKey key, Int64 owner) {
         lock (Sync) {
            GridObject obj;
            Int32 status = FindForHolder(key, owner, DateTime.UtcNow, out obj);
            if (status == 0) {
               obj.LockOwner = 0;
            }
            return status;
         }
      }

      internal static Int32 UpdateMetadata(StateServerKey key, ObjectMetadata metadata, Boolean unlock, Int64 owner, out Boolean locked) {
         locked = false;
         lock (Sync) {
            DateTime now = DateTime.UtcNow;
            GridObject obj;
            Int32 status = FindForHolder(key, owner, now, out obj);
            if (status != 0) {
               return status;
            }
            obj.MetadataIndexes = metadata == null ? null : metadata.IndexCollection;
            if (unlock) {
               obj.LockOwner = 0;
            }
            locked = obj.IsLockedBy(owner, now);
            return 0;
         }
      }

      /// <summary>
      /// Deletes an object and the objects that depend on it. ForceDelete ignores another
      /// holder's lock; SpecifyVersion deletes only at expectedVersion.
      /// </summary>
      internal static Int32 Delete(StateServerKey key, DeleteOptions options, Int64 owner, Int32 expectedVersion) {
         lock (Sync) {
            DateTime now = DateTime.UtcNow;
            GridObject obj = Find(key);
            if (obj == null) {
               return NotFound;
            }
            if (!obj.IsStub) {
               if ((options & DeleteOptions.ForceDelete) == 0 && obj.IsLockedByOther(owner, now)) {
                  return Locked;
               }
               if ((options & DeleteOptions.SpecifyVersion) != 0 && expectedVersion != obj.Version) {
                  return VersionMismatch;
               }
               if (obj.CreateInfo.BackingStoreMode == BackingStoreAsyncPolicy.WriteBehind) {
                  QueueEvent(key, StateServerEventCode.EraseByKey);
               }
            }
            RemoveObject(obj);
            RemoveDependants(key);
            Monitor.PulseAll(Sync);
            return 0;
         }
      }

#endregion

#region Namespace operations

      internal static void Clear(UInt32 appId) {
         lock (Sync) {
            _apps.Remove(appId);
            Monitor.PulseAll(Sync);
         }
      }

      /// <summary>
      /// The keys of an app id's objects whose index values the filter matches; a null filter
      /// matches all. Pending stubs are not objects yet.
      /// </summary>
      internal static List<StateServerKey> Keys(UInt32 appId, Func<Object, Boolean> filter) {
         lock (Sync) {
            return Objects(appId).Values.Where(o => !o.IsStub && (filter == null || filter(o.PropertyIndexes))).Select(o => o.Key).ToList();
         }
      }

      /// <summary>
      /// The keys of an app id's objects that a query's wire form selects.
      /// </summary>
      internal static List<StateServerKey> Query(UInt32 appId, Byte[] hashBytes, Byte[] expressionBytes, TypedIndexCollection querySpec) {
         return Keys(appId, new QueryEvaluator(hashBytes, expressionBytes, querySpec).Matches);
      }

      internal static void SetBackingStoreMode(UInt32 appId, Boolean readThrough, Boolean hasBackingStore) {
         lock (Sync) {
            SetMember(_readThroughApps, appId, readThrough);
            SetMember(_appsWithBackingStore, appId, hasBackingStore);
         }
      }

      internal static void SetRemoteStoreAccess(UInt32 appId, RemoteStoreCollection remoteStores) {
         lock (Sync) {
            _remoteStores[appId] = remoteStores;
         }
      }

      /// <summary>
      /// The stand-in accepts any credentials and keeps them until the matching logout.
      /// </summary>
      internal static void Login(UInt32 appId, Byte[] credentials) {
         lock (Sync) {
            _logins[appId] = credentials;
         }
      }

      internal static Int32 Logout(UInt32 appId, Byte[] credentials) {
         lock (Sync) {
            Byte[] stored;
            if (!_logins.TryGetValue(appId, out stored) || !SameBytes(stored, credentials)) {
               return NotAuthorized;
            }
            _logins.Remove(appId);
            return 0;
         }
      }

#endregion

#region Sweep

      private static Thread StartSweeper() {
         Thread thread = new Thread(SweepLoop) { IsBackground = true, Name = "Grid stand-in sweep" };
         thread.Start();
         return thread;
      }

      private static void SweepLoop() {
         while (true) {
            Thread.Sleep(SweepIntervalMs);
            try {
               Sweep();
            } catch (Exception ex) {
               Logger.LogError("Grid stand-in sweep failed: " + ex);
            }
         }
      }

      private static void Sweep() {
         List<GridObject> expired = new List<GridObject>();
         List<KeyValuePair<StateServerKey, StateServerEventCode>> events = new List<KeyValuePair<StateServerKey, StateServerEventCode>>();
         lock (Sync) {
            DateTime now = DateTime.UtcNow;
            foreach (GridObject obj in _apps.Values.SelectMany(a => a.Values).ToList()) {
               if (obj.LockOwner != 0 && obj.LockExpiry <= now) {
                  obj.LockOwner = 0;
               }
               if (obj.IsStub) {
                  if (now - obj.CreateTime > StubLifetime) {
                     RemoveObject(obj);
                  }
                  continue;
               }
               if (obj.IsExpired(now)) {
                  expired.Add(obj);
               }
               if (obj.NextBackingStoreEvent != default(DateTime) && obj.NextBackingStoreEvent <= now) {
                  obj.NextBackingStoreEvent = now + obj.CreateInfo.BackingStoreInterval;
                  events.Add(new KeyValuePair<StateServerKey, StateServerEventCode>(obj.Key,
                     obj.CreateInfo.BackingStoreMode == BackingStoreAsyncPolicy.RefreshAhead ? StateServerEventCode.Updated_Valid : StateServerEventCode.LoadByKey));
               }
            }
         }
         foreach (GridObject obj in expired) {
            Boolean save = IsRegistered(obj.Key.AppId) && Deliver(obj.Key, StateServerEventCode.Expired);
            lock (Sync) {
               DateTime now = DateTime.UtcNow;
               // The listener may have changed or removed the object meanwhile; only the object
               // that expired is kept or removed.
               if (Find(obj.Key) == obj && obj.IsExpired(now)) {
                  if (save) {
                     obj.TimeoutBase = now;
                  } else {
                     RemoveObject(obj);
                     RemoveDependants(obj.Key);
                  }
               }
            }
         }
         lock (Sync) {
            events.AddRange(_pendingEvents);
            _pendingEvents.Clear();
         }
         foreach (KeyValuePair<StateServerKey, StateServerEventCode> e in events) {
            if (IsRegistered(e.Key.AppId)) {
               Deliver(e.Key, e.Value);
            }
         }
      }

      private static Boolean Deliver(StateServerKey key, StateServerEventCode code) {
         Func<StateServerKey, StateServerEventCode, Boolean> sink;
         lock (Sync) {
            sink = _eventSink;
         }
         try {
            return sink != null && sink(key, code);
         } catch (Exception ex) {
            Logger.LogError("Event delivery failed for " + key + ": " + ex.Message);
            return false;
         }
      }

#endregion

#region Private Methods

      private static Dictionary<StateServerKey, GridObject> Objects(UInt32 appId) {
         Dictionary<StateServerKey, GridObject> objects;
         if (!_apps.TryGetValue(appId, out objects)) {
            objects = new Dictionary<StateServerKey, GridObject>();
            _apps[appId] = objects;
         }
         return objects;
      }

      private static GridObject Find(StateServerKey key) {
         Dictionary<StateServerKey, GridObject> objects;
         GridObject obj = null;
         if (_apps.TryGetValue(key.AppId, out objects)) {
            objects.TryGetValue(key, out obj);
         }
         return obj;
      }

      /// <summary>
      /// An object that owner may change: NotFound when it is missing or a pending stub, Locked
      /// when another holder has its lock.
      /// </summary>
      private static Int32 FindForHolder(StateServerKey key, Int64 owner, DateTime now, out GridObject obj) {
         obj = Find(key);
         if (obj == null || obj.IsStub) {
            return NotFound;
         }
         return obj.IsLockedByOther(owner, now) ? Locked : 0;
      }

      private static void RemoveObject(GridObject obj) {
         Dictionary<StateServerKey, GridObject> objects;
         if (_apps.TryGetValue(obj.Key.AppId, out objects)) {
            objects.Remove(obj.Key);
         }
      }

      /// <summary>
      /// A changed or removed parent takes its dependants, and theirs, with it; each gets a
      /// DependencyFailure event.
      /// </summary>
      private static void RemoveDependants(StateServerKey parent) {
         List<GridObject> dependants = _apps.Values.SelectMany(a => a.Values).Where(o => o.Parents.Contains(parent)).ToList();
         foreach (GridObject dependant in dependants) {
            RemoveObject(dependant);
            QueueEvent(dependant.Key, StateServerEventCode.DependencyFailure);
         }
         foreach (GridObject dependant in dependants) {
            RemoveDependants(dependant.Key);
         }
      }

      private static void QueueEvent(StateServerKey key, StateServerEventCode code) {
         if (_eventRegistrations.ContainsKey(key.AppId)) {
            _pendingEvents.Enqueue(new KeyValuePair<StateServerKey, StateServerEventCode>(key, code));
         }
      }

      private static Boolean IsRegistered(UInt32 appId) {
         lock (Sync) {
            return _eventRegistrations.ContainsKey(appId);
         }
      }

      private static void SetMember(HashSet<UInt32> set, UInt32 appId, Boolean member) {
         if (member) {
            set.Add(appId);
         } else {
            set.Remove(appId);
         }
      }

      private static Boolean SameBytes(Byte[] a, Byte[] b) {
         return a == null ? b == null : b != null && a.SequenceEqual(b);
      }

#endregion

   }
}
