/*
 * Exercises the task-returning calls of NamedCache, each test on a cache with a fresh name from
 * NewCache so that no objects or locks carry over. Each call is awaited and checked through its
 * async result object or through the synchronous indexer and GetMetadata. One test walks put,
 * insert, retrieve, metadata and remove. One shows that a LockTicket, from AcquireLockAsync or a
 * lock-on-read retrieve, must go with every update until it is released. The others cover
 * read-through from a RecordingStore and argument checks, including a subclass that calls
 * CreateAsyncDataAccessor.
 */
using System;
using System.Threading.Tasks;
using Sydavan.Client;
using Sydavan.Client.Extensions;
using Xunit;

namespace Sydavan.Tests
{
    /// <summary>
    /// The asynchronous, ticket-locked API of NamedCache and its extension overloads.
    /// </summary>
    public class AsyncApiTests
    {
        private static NamedCache NewCache()
        {
            // A Guid suffix gives every call its own cache name, so tests in the same process
            // never share objects.
            return CacheFactory.GetCache("AsyncApiTests-" + Guid.NewGuid());
        }

        [Fact]
        public async Task PutRetrieveMetadataAndRemoveRunAsynchronously()
        {
            NamedCache cache = NewCache();
            // GetMetadataAsync reads CreatePolicy(3) back as a three-minute timeout, so the
            // integer is a count of minutes.
            AsyncPutResult put = await cache.PutAsync("a", "one", new CreatePolicy(3));
            Assert.True(put.ObjectVersion.IsValidVersion);
            // The first insert creates b. The second passes true as its third argument and
            // replaces the value, which the later retrieve confirms as "two again".
            await cache.InsertAsync("b", "two", false, false);
            await cache.InsertAsync("b", "two again", true, false);

            AsyncReadObjectResult read = await cache.RetrieveAsync(cache.CreateKey("a"), new RetrieveOptions());
            Assert.Equal("one", read.Object);
            Assert.Equal("two again", (await cache.RetrieveAsync(cache.CreateKey("b"), new RetrieveOptions())).Object);
            AsyncGetMetadataResult metadata = await cache.GetMetadataAsync(cache.CreateKey("a"), new GetMetadataOptions());
            Assert.Equal(TimeSpan.FromMinutes(3), metadata.NamedCacheObjectMetadata.Timeout);
            var indexes = new IndexCollection();
            // Assert.Same shows that the metadata keeps the IndexCollection instance itself: the
            // synchronous GetMetadata returns the same reference.
            await cache.SetMetadataAsync(cache.CreateKey("a"), new ObjectMetadata { IndexCollection = indexes }, false);
            Assert.Same(indexes, cache.GetMetadata("a", new GetMetadataOptions()).IndexCollection);

            // After removal the two calls differ: RetrieveAsync still returns a result whose
            // Object is null, while GetMetadataAsync returns null itself.
            await cache.RemoveAsync(cache.CreateKey("a"));
            Assert.Null((await cache.RetrieveAsync(cache.CreateKey("a"), new RetrieveOptions())).Object);
            Assert.Null(await cache.GetMetadataAsync(cache.CreateKey("a"), new GetMetadataOptions()));
            // b still exists, so an insert with false as its third argument fails with
            // ObjectExistsException.
            await Assert.ThrowsAsync<ObjectExistsException>(() => cache.InsertAsync("b", "three", false, false));
        }

        [Fact]
        public async Task ATicketLockedObjectRefusesAnotherTicket()
        {
            NamedCache cache = NewCache();
            await cache.PutAsync("a", 1);
            LockTicket ticket = await cache.AcquireLockAsync("a");
            // With the ticket and NoRelease the holder's update succeeds and the lock stays held,
            // so the next ticketless put is refused.
            await cache.PutAsync("a", 2, null, PutOptions.AllowUpdate | PutOptions.NoRelease, ticket);
            await Assert.ThrowsAsync<ObjectLockedException>(() => cache.PutAsync("a", 3, null, PutOptions.AllowUpdate));
            // Bounds how many times the competing AcquireLockAsync tries before it throws
            // ObjectLockedException.
            cache.MaxLockAttempts = 2;
            await Assert.ThrowsAsync<ObjectLockedException>(() => cache.AcquireLockAsync("a"));
            // The lock is released with the ticket that took it, and after that ticketless puts
            // succeed again.
            await cache.ReleaseLockAsync("a", ticket);
            await cache.PutAsync("a", 4, null, PutOptions.AllowUpdate);
            Assert.Equal(4, cache["a"]);

            // A LockOnRead retrieve takes the lock itself and returns its ticket in LockTicket.
            // Only a put that carries that ticket gets through.
            AsyncReadObjectResult locked = await cache.RetrieveAsync(cache.CreateKey("a"), new RetrieveOptions(ReadLockingMode.LockOnRead, GeoServerReadMode.None));
            await Assert.ThrowsAsync<ObjectLockedException>(() => cache.PutAsync("a", 5, null, PutOptions.AllowUpdate));
            await cache.PutAsync("a", 5, null, PutOptions.AllowUpdate, locked.LockTicket);
            Assert.Equal(5, cache["a"]);
        }

        [Fact]
        public async Task RetrieveAsyncReadsThrough()
        {
            NamedCache cache = NewCache();
            var store = new RecordingStore();
            store.Data["a"] = "loaded";
            cache.SetBackingStoreAdapter(store, new BackingStorePolicy(false, true, false));
            // BackingStorePolicy(false, true, false) turns on read-through. The loaded value stays
            // in the cache for the indexer, and a key the store lacks gives a null Object rather
            // than an exception.
            Assert.Equal("loaded", (await cache.RetrieveAsync(cache.CreateKey("a"), new RetrieveOptions())).Object);
            Assert.Equal("loaded", cache["a"]);
            Assert.Null((await cache.RetrieveAsync(cache.CreateKey("none"), new RetrieveOptions())).Object);
        }

        [Fact]
        public async Task AsyncCallsCheckTheirArguments()
        {
            NamedCache cache = NewCache();
            await Assert.ThrowsAsync<ArgumentNullException>(() => cache.PutAsync("a", 1, null, PutOptions.AllowCreate));
            // Record.Exception wraps a plain call whose task is discarded, so the
            // NotSupportedException for two true flags must be thrown synchronously, before any
            // task is returned.
            Assert.IsType<NotSupportedException>(Record.Exception(() => { cache.InsertAsync("a", 1, true, true); }));
            await Assert.ThrowsAsync<ArgumentNullException>(() => cache.PutAsync((CachedObjectId)null, 1));
            // Unlike a plain accessor, the cache's async accessor is expected to refuse a
            // ticketless AcquireOrUpdateLock with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => new AsyncAccessorProbe(cache).AcquireLockSynchronously());
        }

        /// <summary>
        /// Reaches the asynchronous accessor a cache makes, to show that its lock calls need a
        /// ticket.
        /// </summary>
        private class AsyncAccessorProbe : NamedCache
        {
            public AsyncAccessorProbe(NamedCache cache) : base(cache.Name) { }

            public void AcquireLockSynchronously()
            {
                CreateAsyncDataAccessor(CreateKey("a")).AcquireOrUpdateLock(true);
            }
        }
    }
}
