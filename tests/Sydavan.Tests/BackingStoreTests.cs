/*
 * RecordingStore acts as the IBackingStore of a NamedCache: a concurrent dictionary holds the
 * values, Interlocked counters count loads and stores, and public fields add a delay, a failure or
 * a create policy. The tests attach it with SetBackingStoreAdapter and a BackingStorePolicy, then
 * drive reads, writes or timed events and check the dictionary and the counters. Timed behaviour
 * happens in the background, so WaitFor polls until a condition holds or fifteen seconds pass.
 * Further tests cover expiry and dependency events with a handler that can save an object,
 * argument checks, and how remote stores and a backing store exclude each other.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Linq;
using System.Threading;
using Sydavan.Client;
using Xunit;

namespace Sydavan.Tests
{
    /// <summary>
    /// A backing store kept in a dictionary, recording the calls it gets.
    /// </summary>
    public class RecordingStore : IBackingStore
    {
        /// <summary>
        /// Keyed by the string form of each CachedObjectId. It is concurrent because two reader
        /// threads can load at once, as in the pending-load test.
        /// </summary>
        public readonly ConcurrentDictionary<string, object> Data = new ConcurrentDictionary<string, object>();
        /// <summary>
        /// Incremented with Interlocked so that concurrent loads are counted exactly. The tests
        /// read the counters to see how often the cache called the store.
        /// </summary>
        public int Loads;
        public int Stores;
        public bool FailLoads;
        /// <summary>
        /// Zero by default, so Load returns at once unless a test sets a delay.
        /// </summary>
        public TimeSpan LoadTime;
        /// <summary>
        /// Returned for every key, and null unless a test sets it.
        /// </summary>
        public CreatePolicy Policy;

        public object Load(CachedObjectId id)
        {
            // Counted before the delay and the failure check, so a slow or failing load still
            // counts.
            Interlocked.Increment(ref Loads);
            Thread.Sleep(LoadTime);
            if (FailLoads)
                throw new InvalidOperationException("load failed");
            object value;
            // A missing key returns null, which the read-through tests see as an absent object.
            Data.TryGetValue(id.GetStringKey(), out value);
            return value;
        }

        public void Store(CachedObjectId id, object value)
        {
            Interlocked.Increment(ref Stores);
            // Overwrites any earlier value, so the dictionary holds the last value written
            // through.
            Data[id.GetStringKey()] = value;
        }

        public void Erase(CachedObjectId id)
        {
            object value;
            // Removing a key that is not there is silently ignored.
            Data.TryRemove(id.GetStringKey(), out value);
        }

        public CreatePolicy GetCreatePolicy(CachedObjectId id)
        {
            return Policy;
        }
    }

    /// <summary>
    /// Expiry events, backing stores and remote stores of a NamedCache, against the grid
    /// stand-in and its sweep.
    /// </summary>
    public class BackingStoreTests
    {
        private static NamedCache NewCache()
        {
            return CacheFactory.GetCache("BackingStoreTests-" + Guid.NewGuid());
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 50 ms. Once the deadline passes with the condition still false, the
            // assert fails the test with "timed out".
            DateTime deadline = DateTime.UtcNow.AddSeconds(15);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void ExpiryEventsReachTheHandlerWhichMaySaveTheObject()
        {
            NamedCache cache = NewCache();
            var codes = new ConcurrentQueue<Tuple<string, NamedCacheEventCode>>();
            // The handler saves "kept" only on its first expiry. On the second it leaves the
            // disposition alone and the object goes, so "kept" expires exactly twice.
            cache.ObjectExpired += (sender, e) =>
            {
                Assert.Same(cache, sender);
                codes.Enqueue(Tuple.Create(e.CachedObjectId.GetStringKey(), e.NamedCacheEventCode));
                if (e.CachedObjectId.GetStringKey() == "kept" && codes.Count(c => c.Item1 == "kept") == 1)
                    e.NamedCacheObjDisposition = NamedCacheObjDisposition.Save;
            };
            // Attaching a handler to ObjectExpired is expected to turn expiry event handling on.
            Assert.True(cache.EnableObjectExpirationEventHandling);

            cache.Insert("kept", 1, new CreatePolicy(TimeSpan.FromSeconds(1)), false, false);
            cache.Insert("dropped", 2, new CreatePolicy(TimeSpan.FromSeconds(1)), false, false);
            cache["parent"] = 3;
            // child depends on parent, so removing parent is expected to raise a Dependency event
            // for child.
            cache.Insert("child", 4, new CreatePolicy { Dependencies = new object[] { "parent" } }, false, false);
            cache.Remove("parent");

            // Waits for both one-second objects and the dependant. "kept" must be reported twice,
            // once saved and once not.
            WaitFor(() => codes.Any(c => c.Item1 == "dropped") && codes.Any(c => c.Item1 == "child") && codes.Count(c => c.Item1 == "kept") == 2);
            Assert.Null(cache["dropped"]);
            Assert.Contains(Tuple.Create("child", NamedCacheEventCode.Dependency), codes);
            Assert.Contains(Tuple.Create("dropped", NamedCacheEventCode.ObjectTimeout), codes);
            // "kept" goes only after its second expiry, so the test waits for it instead of
            // asserting at once.
            WaitFor(() => cache["kept"] == null);
        }

        [Fact]
        public void ReadThroughLoadsAMissingObjectOnce()
        {
            NamedCache cache = NewCache();
            // The store's CreatePolicy(4) becomes the loaded object's timeout, read back as four
            // minutes.
            var store = new RecordingStore { Policy = new CreatePolicy(4) };
            store.Data["a"] = "loaded";
            cache.SetBackingStoreAdapter(store, new BackingStorePolicy(false, true, false));

            // The first read loads and the second finds the object in the cache, so Loads stays at
            // 1.
            Assert.Equal("loaded", cache["a"]);
            Assert.Equal("loaded", cache["a"]);
            Assert.Equal(1, store.Loads);
            Assert.Equal(TimeSpan.FromMinutes(4), cache.GetMetadata("a", false).TimeoutTimeSpan);
            // A key the store lacks reads as null and adds nothing: Count stays 1, for "a" alone.
            Assert.Null(cache["nothing"]);
            Assert.Equal(1, cache.Count);
            // The options carry a callback and the argument "here". Its result, "made here", is
            // returned and also kept, since the indexer finds it next.
            var options = new RetrieveOptions(ReadLockingMode.NoLockOnRead, GeoServerReadMode.None, (id, arg) => "made " + arg, "here", null);
            Assert.Equal("made here", cache.Retrieve("b", options));
            Assert.Equal("made here", cache["b"]);
        }

        [Fact]
        public void AReaderThatWaitedForAnotherReadersLoadLeavesNoPendingLoadBehind()
        {
            NamedCache cache = NewCache();
            // Each load takes 300 ms, so the second reader arrives while the first load is still
            // pending.
            var store = new RecordingStore { LoadTime = TimeSpan.FromMilliseconds(300) };
            cache.SetBackingStoreAdapter(store, new BackingStorePolicy(false, true, false));
            cache.MaxReadThroughPendingAttempts = 5;

            var results = new object[] { "unread", "unread" };
            // Both slots start as "unread", so a reader that never assigned its slot fails the
            // null check.
            Thread[] readers = { new Thread(() => results[0] = cache["missing"]), new Thread(() => results[1] = cache["missing"]) };
            Array.ForEach(readers, reader => reader.Start());
            Array.ForEach(readers, reader => reader.Join());
            // Three reads of a missing key make two loads: the two concurrent readers share one,
            // and the last read starts a new one because nothing pending was left behind.
            Assert.Equal(new object[] { null, null }, results);
            Assert.Null(cache["missing"]);
            Assert.Equal(2, store.Loads);
        }

        [Fact]
        public void WriteThroughStoresAndErases()
        {
            NamedCache cache = NewCache();
            var store = new RecordingStore();
            // The third flag turns on write-through: adds, inserts and updates reach Store, and
            // Remove reaches Erase.
            cache.SetBackingStoreAdapter(store, new BackingStorePolicy(false, false, true));
            cache.Add("a", 1);
            cache.Insert("b", 2, new CreatePolicy(), false, false);
            cache.Update("a", 3, true);
            Assert.Equal(3, store.Data["a"]);
            Assert.Equal(2, store.Data["b"]);
            cache.Remove("b");
            Assert.False(store.Data.ContainsKey("b"));
        }

        [Fact]
        public void TimedBackingStoreEventsRefreshAheadAndWriteBehind()
        {
            NamedCache cache = NewCache();
            var store = new RecordingStore();
            // The first flag turns on timed backing-store events. Each object's CreatePolicy picks
            // one: refresh-ahead reloads from the store and write-behind stores the cached value,
            // here every second.
            cache.SetBackingStoreAdapter(store, new BackingStorePolicy(true, false, false));
            cache.Insert("refreshed", "old", new CreatePolicy { BackingStoreMode = BackingStoreAsyncPolicy.RefreshAhead, BackingStoreInterval = TimeSpan.FromSeconds(1) }, false, false);
            cache.Insert("written", "current", new CreatePolicy { BackingStoreMode = BackingStoreAsyncPolicy.WriteBehind, BackingStoreInterval = TimeSpan.FromSeconds(1) }, false, false);
            // Changed after the insert, so only a refresh can bring "new" into the cache.
            store.Data["refreshed"] = "new";

            WaitFor(() => "new".Equals(cache["refreshed"]) && store.Data.ContainsKey("written"));
            Assert.Equal("current", store.Data["written"]);
        }

        [Fact]
        public void AFailingTimedEventRaisesEventDeliveryException()
        {
            NamedCache cache = NewCache();
            var store = new RecordingStore { FailLoads = true };
            var failures = new ConcurrentQueue<EventDeliveryExceptionEventArgs>();
            cache.EventDeliveryException += (s, e) => failures.Enqueue(e);
            cache.SetBackingStoreAdapter(store, new BackingStorePolicy(true, false, false));
            // RefreshAhead makes the timed event call Load, which throws. The failure comes back
            // through EventDeliveryException with the object's id and the store's own exception.
            cache.Insert("a", 1, new CreatePolicy { BackingStoreMode = BackingStoreAsyncPolicy.RefreshAhead, BackingStoreInterval = TimeSpan.FromSeconds(1) }, false, false);

            WaitFor(() => failures.Count > 0);
            EventDeliveryExceptionEventArgs failure;
            failures.TryPeek(out failure);
            Assert.Equal("a", failure.CachedObjectId.GetStringKey());
            Assert.Equal("load failed", failure.Exception.Message);
        }

        [Fact]
        public void BackingStoreSettingsAreChecked()
        {
            NamedCache cache = NewCache();
            // A null store together with a policy throws ArgumentException.
            Assert.Throws<ArgumentException>(() => cache.SetBackingStoreAdapter(null, new BackingStorePolicy(true, false, false)));
            // The setter rejects a 500 ms interval with ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => new CreatePolicy { BackingStoreInterval = TimeSpan.FromMilliseconds(500) });
        }

        [Fact]
        public void ReadsInEveryGeoServerModeReturnTheLocalObject()
        {
            NamedCache cache = NewCache();
            var stores = new RemoteStoreCollection { new RemoteStore("east") };
            cache.SetRemoteStores(stores);
            // Every GeoServerReadMode value, including LocalThrowOnStaleData as the default,
            // returns the local object while one remote store is set.
            cache.DefaultGeoServerReadMode = GeoServerReadMode.LocalThrowOnStaleData;
            cache.Insert("a", 1, new CreatePolicy { AllowRemoteAccess = true }, false, false);
            foreach (GeoServerReadMode mode in Enum.GetValues(typeof(GeoServerReadMode)))
                Assert.Equal(1, cache.Retrieve("a", new RetrieveOptions(ReadLockingMode.NoLockOnRead, mode)));
            Assert.Equal(1, cache["a"]);
            Assert.True(cache.GetMetadata("a", false).AllowRemoteAccess);
            // Remote stores and a backing store exclude each other. With stores set, adding an
            // adapter throws; clearing the stores with null allows it, after which setting stores
            // throws.
            Assert.Throws<InvalidOperationException>(() => cache.SetBackingStoreAdapter(new RecordingStore(), new BackingStorePolicy(false, true, false)));
            cache.SetRemoteStores(null);
            cache.SetBackingStoreAdapter(new RecordingStore(), new BackingStorePolicy(false, true, false));
            Assert.Throws<InvalidOperationException>(() => cache.SetRemoteStores(stores));
        }

        [Fact]
        public void RemoteStoresComeFromConfig()
        {
            // RemoteCache is expected to get remote stores from configuration, so an adapter is
            // refused. The NotifyTwoStores entry is expected to fail with
            // ConfigurationErrorsException.
            NamedCache cache = CacheFactory.GetCache("RemoteCache");
            Assert.Throws<InvalidOperationException>(() => cache.SetBackingStoreAdapter(new RecordingStore(), new BackingStorePolicy(false, true, false)));
            Assert.Throws<ConfigurationErrorsException>(() => CacheFactory.GetCache("NotifyTwoStores"));
        }
    }
}
