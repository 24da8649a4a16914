/*
 * Drives NamedCache through its public API: lookup by name and id, key forms, stores, reads,
 * updates and removals, cross-thread locking, metadata, create policies, dependencies, custom
 * serialization and bulk adds. Most tests take a fresh GUID-named cache from NewCache, so objects
 * and counts stay within one test. Locking tests use OnAnotherThread, because a lock held by the
 * test thread does not stop that thread's own calls. Account carries an optimistic-concurrency
 * version for the versioned-update test. The class joins the invocation-grid collection because
 * its last test loads and unloads a grid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Sydavan.Client;
using Xunit;

namespace Sydavan.Tests
{
    /// <summary>
    /// The cache bumps OptimisticConcurrencyVersion on each versioned update, and
    /// UpdateIfSameVersion compares it.
    /// </summary>
    [Serializable]
    public class Account : IOptimisticConcurrencyVersionHolder
    {
        public string Owner;
        public decimal Balance;
        public OptimisticConcurrencyVersion OptimisticConcurrencyVersion { get; set; }
    }

    /// <summary>
    /// NamedCache jobs through the public API, against the grid stand-in.
    /// </summary>
    [Collection(InvocationGrids.Collection)]
    public class NamedCacheTests
    {
        private static NamedCache NewCache()
        {
            return CacheFactory.GetCache("NamedCacheTests-" + Guid.NewGuid());
        }

        [Fact]
        public void GetCacheSharesOneCachePerNameAndId()
        {
            NamedCache created = null;
            // Captures the cache passed to the creation event. Subscribing only around the first
            // GetCache ensures that this one creation is seen.
            NamedCacheCreatedEventHandler onCreated = (s, e) => created = e.NamedCache;
            CacheFactory.NamedCacheCreated += onCreated;
            string name = "NamedCacheTests-shared-" + Guid.NewGuid();
            NamedCache cache = CacheFactory.GetCache(name);
            CacheFactory.NamedCacheCreated -= onCreated;

            Assert.Same(cache, created);
            Assert.Same(cache, CacheFactory.GetCache(name));
            // A numeric id from the name, and the Key of any id made by the cache, both resolve to
            // the same shared instance.
            Assert.Same(cache, CacheFactory.GetCache(StateServerKey.AppNameToId(name, false)));
            Assert.Same(cache, CacheFactory.GetCache(cache.CreateKey("a").Key));
            Assert.NotSame(cache, CacheFactory.GetCache("NamedCacheTests-other"));
            // The parameterless GetCache gives the same cache as DefaultAppId.
            Assert.Same(CacheFactory.GetCache(), CacheFactory.GetCache(StateServerKey.DefaultAppId));
            Assert.Equal(name, cache.Name);
        }

        [Fact]
        public void GetCacheRejectsBadNamesAndIds()
        {
            Assert.Throws<ArgumentNullException>(() => CacheFactory.GetCache((string)null));
            var e = Assert.Throws<ArgumentException>(() => CacheFactory.GetCache(""));
            Assert.False(string.IsNullOrEmpty(e.Message));
            // An id this large is refused as out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => CacheFactory.GetCache(0x10000000u));
        }

        [Fact]
        public void KeysFromTextBytesAndGuidNameTheirObjects()
        {
            NamedCache cache = NewCache();
            Guid guid = Guid.NewGuid();
            byte[] bytes = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            // A string, a 16-byte array and a Guid each work as keys.
            cache.Add("text", 1);
            cache.Add(bytes, 2);
            cache.Add(guid, 3);

            Assert.Equal(cache.CreateKey("text"), cache.CreateKey("text"));
            Assert.Equal("text", cache.CreateKey("text").GetStringKey());
            // An id's Value reads the object stored under it.
            Assert.Equal(1, cache.CreateKey("text").Value);
            Assert.Equal(2, cache[cache.CreateKey(bytes)]);
            // The static CreateKey rebuilds an id from raw key bytes, and that id still finds the
            // object.
            Assert.Equal(3, cache[NamedCache.CreateKey(cache.CreateKey(guid).Key)]);
            // Query(null) returns the ids of every object in the cache.
            Assert.Equal(3, ((CachedObjectId)cache.Query(null).Cast<CachedObjectId>().Single(id => id.Equals(cache.CreateKey(guid)))).Value);
        }

        [Fact]
        public void AnIdOfAnotherCacheOrABadKeyIsRefused()
        {
            NamedCache cache = NewCache();
            CachedObjectId foreign = NewCache().CreateKey("x");
            // An id made by another cache is refused, as are an empty string and a three-byte
            // array; null gets ArgumentNullException.
            Assert.Throws<ArgumentException>(() => cache[foreign]);
            Assert.Throws<ArgumentException>(() => cache[""]);
            Assert.Throws<ArgumentException>(() => cache[new byte[3]]);
            Assert.Throws<ArgumentNullException>(() => cache[(string)null]);
        }

        [Fact]
        public void AddIndexerAndInsertStoreObjects()
        {
            NamedCache cache = NewCache();
            cache.Add("a", "one");
            cache["b"] = "two";
            // With the fourth argument false, Insert refuses an existing key, as the
            // ObjectExistsException below shows; true replaces the object.
            cache.Insert("c", "three", new CreatePolicy(), false, false);
            cache.Insert("c", "three again", new CreatePolicy(), true, false);

            Assert.Equal("one", cache["a"]);
            Assert.Equal("two", cache["b"]);
            Assert.Equal("three again", cache["c"]);
            var e = Assert.Throws<ObjectExistsException>(() => cache.Insert("c", "four", new CreatePolicy(), false, false));
            // The test expects this status code on the exception.
            Assert.Equal(-108, e.StatusCode);
            Assert.Throws<ArgumentNullException>(() => cache.Insert("d", "x", null, false, false));
        }

        [Fact]
        public void AnInsertAskedToLockLeavesTheObjectLockedByThisThread()
        {
            NamedCache cache = NewCache();
            // Two attempts make the other thread fail quickly while the insert's lock is held.
            cache.MaxLockAttempts = 2;
            // The last argument true leaves the new object locked by this thread.
            cache.Insert("a", 1, new CreatePolicy(), false, true);
            Assert.Throws<ObjectLockedException>(() => LockFromAnotherThread(cache, "a"));
            cache.ReleaseLock("a");
            LockFromAnotherThread(cache, "a");
        }

        [Fact]
        public void ReadsReturnTheObjectOrNull()
        {
            NamedCache cache = NewCache();
            cache["a"] = 1;
            cache["b"] = 2;

            Assert.Equal(1, cache.Get("a"));
            Assert.Equal(1, cache.Retrieve("a", false));
            Assert.Equal(1, cache.Retrieve("a", new RetrieveOptions(ReadLockingMode.NoLockOnRead, GeoServerReadMode.LocalDoNotThrowOnStaleData)));
            Assert.Null(cache["missing"]);
            // The result is keyed by the objects passed in, and a missing key maps to null.
            Hashtable both = cache.Get(new object[] { "a", cache.CreateKey("b"), "missing" });
            Assert.Equal(1, both["a"]);
            Assert.Equal(2, both[cache.CreateKey("b")]);
            Assert.Null(both["missing"]);
            // An int is not a key form and is refused.
            Assert.Throws<ArgumentException>(() => cache.Get(new object[] { 1 }));
            Assert.Throws<ArgumentNullException>(() => cache.Get((IEnumerable)null));
        }

        [Fact]
        public void UpdateReplacesAnExistingObjectOnly()
        {
            NamedCache cache = NewCache();
            cache["a"] = 1;
            cache.Update("a", 2, true);
            Assert.Equal(2, cache["a"]);
            cache.Update("a", 3, new UpdateOptions(UpdateLockingMode.None));
            Assert.Equal(3, cache["a"]);
            // Update never creates: a missing key throws, and a null value is refused.
            Assert.Throws<ObjectNotFoundException>(() => cache.Update("missing", 1, true));
            Assert.Throws<ArgumentNullException>(() => cache.Update("a", null, true));
        }

        [Fact]
        public void AnUpdateIfSameVersionFailsForAStaleVersionAndBumpsACurrentOne()
        {
            NamedCache cache = NewCache();
            // Without the client cache each read deserializes, so first and second are separate
            // copies holding the same version.
            cache.AllowClientCaching = false;
            cache["acct"] = new Account { Owner = "ann", Balance = 10 };
            var first = (Account)cache["acct"];
            var second = (Account)cache.Retrieve("acct", false);
            int version = first.OptimisticConcurrencyVersion.Version;

            first.Balance = 20;
            // The versions match, so the update succeeds and raises first's version.
            cache.Update("acct", first, new UpdateOptions(UpdateLockingMode.UpdateIfSameVersion));
            Assert.True(first.OptimisticConcurrencyVersion.Version > version);

            second.Balance = 30;
            // second still holds the old version and is refused, leaving the balance at 20.
            Assert.Throws<StateServerException>(() => cache.Update("acct", second, new UpdateOptions(UpdateLockingMode.UpdateIfSameVersion)));
            Assert.Equal(20m, ((Account)cache["acct"]).Balance);
            // A plain int has no version to compare, so UpdateIfSameVersion refuses it.
            Assert.Throws<ArgumentException>(() => cache.Update("acct", 5, new UpdateOptions(UpdateLockingMode.UpdateIfSameVersion)));
        }

        [Fact]
        public void RemoveIndexerNullAndClearDeleteObjects()
        {
            NamedCache cache = NewCache();
            cache["a"] = 1;
            cache["b"] = 2;
            cache["c"] = 3;
            cache.Remove("a");
            // Removing a key that is already gone does not throw.
            cache.Remove("a");
            // Assigning null through the indexer removes the object, leaving only "c".
            cache["b"] = null;
            Assert.Null(cache["a"]);
            Assert.Null(cache["b"]);
            Assert.Equal(1, cache.Count);
            cache.Clear();
            Assert.Equal(0, cache.Count);
        }

        [Fact]
        public void ContainsKeysValuesCountAndEnumerationSeeTheStoredObjects()
        {
            NamedCache cache = NewCache();
            cache["a"] = 1;
            cache["b"] = 2;

            Assert.True(cache.Contains("a"));
            Assert.False(cache.Contains("z"));
            Assert.Equal(2, cache.Count);
            Assert.Equal(new[] { "a", "b" }, cache.Keys.Cast<CachedObjectId>().Select(k => k.GetStringKey()).OrderBy(k => k));
            Assert.Equal(new[] { 1, 2 }, cache.Values.Cast<int>().OrderBy(v => v));
            Assert.Equal(new[] { 1, 2 }, cache.Cast<int>().OrderBy(v => v));
            IEnumerator keys = cache.Keys.GetEnumerator();
            // Current throws before MoveNext has been called.
            Assert.Throws<InvalidOperationException>(() => keys.Current);
            // A two-dimensional array is refused, and a one-slot array cannot hold two keys.
            Assert.Throws<ArgumentException>(() => cache.Keys.CopyTo(new object[2, 2], 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => cache.Keys.CopyTo(new object[1], 0));
        }

        /// <summary>
        /// Throws ObjectLockedException, passed on through OnAnotherThread, when the object is
        /// locked by some other thread.
        /// </summary>
        private static void LockFromAnotherThread(NamedCache cache, string id)
        {
            OnAnotherThread(() =>
            {
                cache.AcquireLock(id);
                cache.ReleaseLock(id);
            });
        }

        /// <summary>
        /// Runs an action on a thread of its own, which holds none of this thread's locks.
        /// </summary>
        private static void OnAnotherThread(Action action)
        {
            // Captures the worker's exception so that it can be rethrown on the calling thread,
            // where Assert.Throws sees it.
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try { action(); }
                catch (Exception e) { failure = e; }
            });
            thread.Start();
            // Join blocks until the action ends, so failure is final when it is read.
            thread.Join();
            if (failure != null)
                throw failure;
        }

        [Fact]
        public void ALockedObjectRefusesAnotherThreadAfterItsAttempts()
        {
            NamedCache cache = NewCache();
            cache["a"] = 1;
            cache.AcquireLock("a");
            // Three attempts one unit apart let the other thread give up quickly.
            cache.MaxLockAttempts = 3;
            cache.LockRetryInterval = 1;
            try
            {
                // Retrieve with true tries to lock, fails, and the message names the key.
                var e = Assert.Throws<ObjectLockedException>(() => OnAnotherThread(() => cache.Retrieve("a", true)));
                Assert.Contains(cache.CreateKey("a").ToString(), e.Message);
                // The owner's own update with false succeeds and keeps the lock, as the next
                // refusal shows.
                cache.Update("a", 2, false);
                Assert.Throws<ObjectLockedException>(() => LockFromAnotherThread(cache, "a"));
                cache.ReleaseLock("a");
                LockFromAnotherThread(cache, "a");
                Assert.Equal(2, cache["a"]);
            }
            finally
            {
                // Set back in finally whatever the asserts do.
                cache.MaxLockAttempts = 20000;
                cache.LockRetryInterval = 5;
            }
            // Zero attempts and a negative interval are out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => cache.MaxLockAttempts = 0);
            Assert.Throws<ArgumentOutOfRangeException>(() => cache.LockRetryInterval = -1);
        }

        [Fact]
        public void UseLockingLocksOnReadAndReleasesOnWrite()
        {
            NamedCache cache = NewCache();
            cache["a"] = 1;
            // With UseLocking, an indexer read locks the object and an indexer write releases it.
            cache.UseLocking = true;
            cache.MaxLockAttempts = 2;
            Assert.Equal(1, cache["a"]);
            Assert.Throws<ObjectLockedException>(() => LockFromAnotherThread(cache, "a"));
            cache["a"] = 2;
            LockFromAnotherThread(cache, "a");
            // A write under UseLocking also stores a key that did not exist before.
            cache["fresh"] = 3;
            cache.UseLocking = false;
            Assert.Equal(2, cache["a"]);
            Assert.Equal(3, cache["fresh"]);
        }

        [Fact]
        public void MetadataTellsWhatWasStored()
        {
            NamedCache cache = NewCache();
            // One second earlier gives the CreateTime range check some slack.
            DateTime before = DateTime.UtcNow.AddSeconds(-1);
            // A five-minute absolute timeout and no preemption, both read back from the metadata
            // below.
            cache.Insert("a", "value", new CreatePolicy(TimeSpan.FromMinutes(5), true) { PreemptionPriority = ObjectPreemptionPriority.NotPreemptable }, false, false);
            // One read and one update, matching the counts of 1 checked below.
            cache.Get("a");
            cache.Update("a", "value2", true);

            NamedCacheObjectMetadata metadata = cache.GetMetadata("a", new GetMetadataOptions(ReadLockingMode.NoLockOnRead, GeoServerReadMode.LocalDoNotThrowOnStaleData));
            Assert.Equal(TimeSpan.FromMinutes(5), metadata.Timeout);
            Assert.True(metadata.IsAbsoluteTimeout);
            Assert.Equal(ObjectPreemptionPriority.NotPreemptable, metadata.PreemptionPriority);
            Assert.InRange(metadata.CreateTime, before, DateTime.UtcNow);
            Assert.True(metadata.UpdateTime >= metadata.CreateTime);
            Assert.True(metadata.ObjectSize > 0);
            ExtendedObjectMetadata extended = cache.GetMetadata("a", false);
            Assert.Equal(1u, extended.ReadCount);
            Assert.Equal(1u, extended.UpdateCount);
            // Metadata for a missing key is null.
            Assert.Null(cache.GetMetadata("missing", false));

            var indexes = new IndexCollection();
            cache.SetMetadata("a", new ObjectMetadata { IndexCollection = indexes }, false);
            // The index collection comes back as the same instance that was set.
            Assert.Same(indexes, cache.GetMetadata("a", new GetMetadataOptions(ReadLockingMode.NoLockOnRead, GeoServerReadMode.LocalDoNotThrowOnStaleData)).IndexCollection);
        }

        [Fact]
        public void CreatePoliciesCarryTheirSettingsAndCheckTheirRanges()
        {
            NamedCache cache = NewCache();
            // CreatePolicy(2, false) yields the two-minute timeout checked on the next object.
            cache.DefaultCreatePolicy = new CreatePolicy(2, false);
            cache["a"] = 1;
            Assert.Equal(TimeSpan.FromMinutes(2), cache.GetMetadata("a", false).TimeoutTimeSpan);
            // 90 seconds absolute, not preemptable, no dependencies, replication and remote access
            // off, and 30-second polling coherency.
            var policy = new CreatePolicy(TimeSpan.FromSeconds(90), true, ObjectPreemptionPriority.NotPreemptable, null, false, false, new PollingCoherencyPolicy(TimeSpan.FromSeconds(30)));
            cache.Insert("b", 2, policy, false, false);
            ExtendedObjectMetadata metadata = cache.GetMetadata("b", false);
            Assert.False(metadata.IsReplicationAllowed);
            Assert.False(metadata.AllowRemoteAccess);
            Assert.Equal(TimeSpan.FromSeconds(30), ((PollingCoherencyPolicy)cache.GetMetadata("b", new GetMetadataOptions()).DefaultCoherencyPolicy).CoherencyInterval);
            // A negative timeout, a zero backing-store interval and a 10 ms polling interval are
            // each refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => new CreatePolicy(TimeSpan.FromSeconds(-1)));
            Assert.Throws<ArgumentOutOfRangeException>(() => new CreatePolicy { BackingStoreInterval = TimeSpan.Zero });
            Assert.Throws<ArgumentOutOfRangeException>(() => new PollingCoherencyPolicy(TimeSpan.FromMilliseconds(10)));
        }

        [Fact]
        public void ANamedCacheTakesItsDefaultPolicyFromConfig()
        {
            // This name takes its defaults from configuration (7 minutes, absolute, no
            // replication); an unconfigured cache has a zero timeout.
            NamedCache cache = CacheFactory.GetCache("ConfiguredCache");
            Assert.Equal(TimeSpan.FromMinutes(7), cache.DefaultCreatePolicy.Timeout);
            Assert.True(cache.DefaultCreatePolicy.IsAbsoluteTimeout);
            Assert.False(cache.DefaultCreatePolicy.AllowReplication);
            Assert.Equal(TimeSpan.Zero, NewCache().DefaultCreatePolicy.Timeout);
        }

        [Fact]
        public void ADependantGoesWithItsParent()
        {
            NamedCache cache = NewCache();
            cache["parent"] = 1;
            cache["other"] = 2;
            // Dependencies take string keys and ids, and Parents lists them in the order given.
            cache.Insert("child", 3, new CreatePolicy { Dependencies = new object[] { "parent", cache.CreateKey("other") } }, false, false);
            Assert.Equal(new[] { cache.CreateKey("parent"), cache.CreateKey("other") }, cache.GetMetadata("child", new GetMetadataOptions()).Parents);
            // Updating a parent removes the child.
            cache["parent"] = 10;
            Assert.Null(cache["child"]);

            cache.Insert("child", 3, new CreatePolicy { Dependencies = new object[] { "other" } }, false, false);
            // Removing a parent also removes the child.
            cache.Remove("other");
            Assert.Null(cache["child"]);

            // A null, an empty string, a five-byte array, an int and more than MaxDependencies
            // entries are each refused.
            Assert.Throws<ArgumentNullException>(() => new CreatePolicy { Dependencies = new object[] { null } });
            Assert.Throws<ArgumentException>(() => new CreatePolicy { Dependencies = new object[] { "" } });
            Assert.Throws<ArgumentException>(() => new CreatePolicy { Dependencies = new object[] { new byte[5] } });
            Assert.Throws<ArgumentException>(() => new CreatePolicy { Dependencies = new object[] { 42 } });
            Assert.Throws<ArgumentException>(() => new CreatePolicy { Dependencies = new object[CreateInfo.MaxDependencies + 1] });
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ReadsSeeAnotherCacheInstancesUpdate(bool allowClientCaching)
        {
            string name = "NamedCacheTests-" + Guid.NewGuid();
            NamedCache reader = CacheFactory.GetCache(name);
            // The subclass is a separate instance for the same name, whereas GetCache would return
            // the shared reader.
            var writer = new SecondNamedCache(name);
            reader.AllowClientCaching = allowClientCaching;
            reader["a"] = "v1";
            Assert.Equal("v1", reader["a"]);
            writer["a"] = "v2";
            // The reader sees the other instance's write whether or not client caching is on.
            Assert.Equal("v2", reader["a"]);
        }

        private class SecondNamedCache : NamedCache
        {
            public SecondNamedCache(string name) : base(name) { }
        }

        [Fact]
        public void CustomSerializationIsUsedForStoresAndReads()
        {
            NamedCache cache = NewCache();
            // Without the client cache, every read deserializes what was stored.
            cache.AllowClientCaching = false;
            // The writer prefixes "custom:", so a prefixed read proves both delegates were used.
            cache.SetCustomSerialization(
                (stream, obj) => { var w = new BinaryWriter(stream); w.Write("custom:" + obj); w.Flush(); },
                stream => new BinaryReader(stream).ReadString());
            cache["a"] = "x";
            Assert.Equal("custom:x", cache["a"]);
            // Passing two nulls restores default serialization; passing one null is refused.
            cache.SetCustomSerialization(null, null);
            cache["b"] = "y";
            Assert.Equal("y", cache["b"]);
            Assert.Throws<ArgumentNullException>(() => cache.SetCustomSerialization(null, stream => null));
        }

        [Fact]
        public void BulkAddStoresObjectsDescriptorsAndDeletes()
        {
            NamedCache cache = NewCache();
            cache["gone"] = 0;
            var items = new Hashtable();
            for (int i = 0; i < 50; i++)
                items["k" + i] = i;
            // A descriptor stores its object under its own three-minute policy.
            items[cache.CreateKey("described")] = new SydavanObjDescriptor("d", new CreatePolicy(3), null);
            // A null value deletes "gone" and does nothing for a key that never existed.
            items["gone"] = null;
            items["never-stored"] = null;
            cache.Add(items);

            // 50 plain entries plus the described one give 51, with "gone" removed.
            Assert.Equal(51, cache.Count);
            Assert.Equal(49, cache["k49"]);
            Assert.Equal("d", cache["described"]);
            Assert.Equal(TimeSpan.FromMinutes(3), cache.GetMetadata("described", false).TimeoutTimeSpan);
            Assert.Null(cache["gone"]);
            Assert.Null(cache["never-stored"]);
        }

        [Fact]
        public void ABulkAddFillsTheClientCache()
        {
            NamedCache cache = NewCache();
            int reads = 0;
            // The reader counts its calls, so zero reads shows the value came from the client
            // cache.
            cache.SetCustomSerialization(
                (stream, obj) => new BinaryWriter(stream).Write((int)obj),
                stream => { Interlocked.Increment(ref reads); return new BinaryReader(stream).ReadInt32(); });
            cache.Add(new Hashtable { { "a", 1 }, { "b", 2 } });
            Assert.Equal(1, cache["a"]);
            Assert.Equal(0, reads);
        }

        [Fact]
        public void ABulkAddWithABadKeyReportsItsFailure()
        {
            NamedCache cache = NewCache();
            var descriptor = new SydavanObjDescriptor("bad", new CreatePolicy(), null);
            // The three-byte key is invalid, and "described" is locked by the insert below.
            var items = new Hashtable { { "good", 1 }, { new byte[3], 2 }, { "described", descriptor } };
            cache.Insert("described", "x", new CreatePolicy(), false, true);
            var e = Assert.Throws<BulkAddException>(() => cache.Add(items));
            // The test expects this status code on the exception; "good" is still stored despite
            // the failure.
            Assert.Equal(-115, e.StatusCode);
            Assert.Equal(1, cache["good"]);
            Assert.Throws<ArgumentNullException>(() => cache.Add((IDictionary)null));
        }

        [Fact]
        public void AGridsDependenciesMatchThoseOfItsStoredCopy()
        {
            var builder = new InvocationGridBuilder("NamedCacheTests-grid");
            builder.AddDependency(typeof(Account));
            InvocationGrid grid = builder.Load();
            try
            {
                // Compared as sets, so only membership counts, not order.
                Assert.True(new HashSet<Dependency>(grid.Dependencies).SetEquals(builder.GetIfExists().Dependencies));
            }
            finally
            {
                // Unloaded in finally so that a failed assert does not leave the grid loaded.
                grid.Unload();
            }
        }
    }
}
