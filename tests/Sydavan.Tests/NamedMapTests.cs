/*
 * Exercises the NamedMap client end to end. Each test opens maps under a fresh name, writes
 * through one map and checks the result through a second map of the same name, so the assertions
 * see what the server holds rather than one map's client cache. The later tests attach an
 * invocation grid and run Invoke, parallel queries, GetKeysForValue and ContainsValue, some of
 * them inside InvocationGrids.OnNewWorkers. The last tests drive lower-level pieces directly: a
 * MergeTree run under a scheduler that executes the last queued task first, and a
 * ServerConnectionPool whose writes are checked for cancellation after Close and for not holding
 * up a read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Sydavan.Client;
using Sydavan.Client.Concurrent;
using Xunit;

namespace Sydavan.Tests
{
    /// <summary>
    /// NamedMap jobs through the public API, against the grid stand-in. Each test opens maps of
    /// its own name; a second map of the same name has its own client cache, so it sees what the
    /// first wrote only through the server. Invoke and the parallel queries run on an invocation
    /// grid, with this process as the grid stand-in's host and worker.
    /// </summary>
    [Collection(InvocationGrids.Collection)]
    public class NamedMapTests
    {
        /// <summary>
        /// A new GUID suffix on each call keeps every test's maps apart from those of the other
        /// tests, so the tests can share the server and run in any order.
        /// </summary>
        private static string NewName()
        {
            return "NamedMapTests-" + Guid.NewGuid();
        }

        /// <summary>
        /// Fails the test unless the key is present, so callers can compare the value alone; a
        /// missing key fails here instead of yielding a default value.
        /// </summary>
        private static TValue Value<TKey, TValue>(NamedMap<TKey, TValue> map, TKey key)
        {
            TValue value;
            Assert.True(map.TryGetValue(key, out value));
            return value;
        }

        [Fact]
        public void MapsOfOneNameShareTheirEntriesAndOtherNamesDoNot()
        {
            string name = NewName();
            var map = new NamedMap<string, string>(name);
            Assert.True(map.TryAdd("k", "v"));
            var sameName = new NamedMap<string, string>(name);
            // The same name yields the same MapID, while the map of a fresh name below does not
            // find "k".
            Assert.Equal(map.MapID, sameName.MapID);
            Assert.Equal("v", Value(sameName, "k"));
            string value;
            Assert.False(new NamedMap<string, string>(NewName()).TryGetValue("k", out value));
        }

        [Fact]
        public void CustomSerializersStoreAValueTheDefaultSerializerCannot()
        {
            string name = NewName();
            // Celsius is not marked serializable, so the value side needs CelsiusSerializer; the
            // key side passes DefaultSerializer explicitly.
            var map = new NamedMap<string, Celsius>(name, new DefaultSerializer<string>(), new CelsiusSerializer());
            Assert.True(map.TryAdd("noon", new Celsius(21.5)));
            // The reading map passes null for the key serializer and must use the same value
            // serializer to decode the stored double back into 21.5.
            Assert.Equal(21.5, Value(new NamedMap<string, Celsius>(name, null, new CelsiusSerializer()), "noon").Degrees);
        }

        [Fact]
        public void TryAddAddsOnlyAnAbsentKey()
        {
            var map = new NamedMap<string, string>(NewName());
            Assert.True(map.TryAdd("k", "first"));
            // A second TryAdd on a present key returns false and leaves "first" in place, as the
            // read through a fresh map confirms.
            Assert.False(map.TryAdd("k", "second"));
            Assert.Equal("first", Value(new NamedMap<string, string>(map.MapName), "k"));
        }

        [Fact]
        public void TryGetValueReadsTheCurrentValueFromTheServer()
        {
            string name = NewName();
            var writer = new NamedMap<string, string>(name);
            var reader = new NamedMap<string, string>(name);
            string value;
            // On a miss the out value is the default, which is null for string.
            Assert.False(reader.TryGetValue("k", out value));
            Assert.Null(value);
            writer.TryAdd("k", "first");
            Assert.Equal("first", Value(reader, "k"));
            // The add value "unused" is ignored because the key exists, and the update function
            // supplies "second".
            writer.AddOrUpdate("k", "unused", (k, old) => "second");
            // reader has already read "first", yet it now sees "second", so with the default
            // settings reader does not answer this read from an outdated copy.
            Assert.Equal("second", Value(reader, "k"));
        }

        [Fact]
        public void ContainsKeyTellsWhetherAKeyIsStored()
        {
            var map = new NamedMap<int, int>(NewName());
            Assert.False(map.ContainsKey(7));
            map.TryAdd(7, 49);
            Assert.True(map.ContainsKey(7));
            map.TryRemove(7);
            Assert.False(map.ContainsKey(7));
        }

        [Fact]
        public void GetOrAddReturnsTheStoredValueOrAddsTheGivenOne()
        {
            var map = new NamedMap<string, string>(NewName());
            Assert.Equal("first", map.GetOrAdd("k", "first"));
            // The key is present, so the given "second" is discarded and the stored "first" is
            // returned.
            Assert.Equal("first", map.GetOrAdd("k", "second"));
            Assert.Equal("first", Value(new NamedMap<string, string>(map.MapName), "k"));
        }

        [Fact]
        public void GetOrAddCallsTheFactoryOnlyForAnAbsentKey()
        {
            var map = new NamedMap<string, string>(NewName());
            int calls = 0;
            // The counter shows the factory runs once: the first call builds "k-made", and the
            // second returns the stored value without calling it.
            Func<string, string> factory = k => { calls++; return k + "-made"; };
            Assert.Equal("k-made", map.GetOrAdd("k", factory));
            Assert.Equal("k-made", map.GetOrAdd("k", factory));
            Assert.Equal(1, calls);
            Assert.Equal("k-made", Value(new NamedMap<string, string>(map.MapName), "k"));
        }

        [Fact]
        public void AddOrUpdateAddsAnAbsentKeyAndUpdatesAPresentOneFromItsValue()
        {
            var map = new NamedMap<string, int>(NewName());
            // Absent key: the add value 1 is stored and returned, and the update function is not
            // applied.
            Assert.Equal(1, map.AddOrUpdate("hits", 1, (k, old) => old + 1));
            // Present key: old is 1, so the update stores and returns 2.
            Assert.Equal(2, map.AddOrUpdate("hits", 1, (k, old) => old + 1));
            // A second map of the same name increments the server's 2 to 3.
            Assert.Equal(3, new NamedMap<string, int>(map.MapName).AddOrUpdate("hits", 1, (k, old) => old + 1));
            Assert.Equal(3, Value(map, "hits"));
        }

        [Fact]
        public void AddOrUpdateKeepsAnUpdateMadeBetweenItsReadAndItsWrite()
        {
            string name = NewName();
            var map = new NamedMap<string, int>(name);
            var other = new NamedMap<string, int>(name);
            map.TryAdd("hits", 10);
            // raced limits the interfering write to the first call of the update function.
            bool raced = false;
            Func<string, int, int> increment = (k, old) =>
            {
                if (!raced)
                {
                    raced = true;
                    // During that first call map has read 10, and another client writes 110 under
                    // it, so map's write of 11 must not be the one kept.
                    Assert.True(other.TryUpdate(k, 110));
                }
                return old + 1;
            };
            // The result 111 can only come from a later call that read 110; a result of 11 would
            // mean the other client's write was lost.
            Assert.Equal(111, map.AddOrUpdate("hits", 1, increment));
            Assert.Equal(111, Value(other, "hits"));
        }

        [Fact]
        public void AddOrUpdateCallsTheAddFactoryForAnAbsentKey()
        {
            var map = new NamedMap<string, string>(NewName());
            // The add factory builds "k-added" for the absent key; the second call applies the
            // update factory to that value.
            Assert.Equal("k-added", map.AddOrUpdate("k", k => k + "-added", (k, old) => old + "-updated"));
            Assert.Equal("k-added-updated", map.AddOrUpdate("k", k => k + "-added", (k, old) => old + "-updated"));
            Assert.Equal("k-added-updated", Value(new NamedMap<string, string>(map.MapName), "k"));
        }

        [Fact]
        public void TryUpdateReplacesOnlyAPresentValue()
        {
            string name = NewName();
            var map = new NamedMap<string, string>(name);
            // TryUpdate without a comparison value fails on an absent key.
            Assert.False(map.TryUpdate("k", "v"));
            map.TryAdd("k", "first");
            // Another client changes the value, so the version this map cached is stale.
            new NamedMap<string, string>(name).TryUpdate("k", "second");
            // The update succeeds even though map's cached version is outdated.
            Assert.True(map.TryUpdate("k", "third"));
            Assert.Equal("third", Value(new NamedMap<string, string>(name), "k"));
        }

        [Fact]
        public void TryUpdateWithAComparisonValueReplacesOnlyTheValueCompared()
        {
            string name = NewName();
            var map = new NamedMap<string, string>(name);
            map.TryAdd("k", "first");
            new NamedMap<string, string>(name).TryUpdate("k", "second", "first");
            // This map still caches "first", but the server holds "second".
            Assert.False(map.TryUpdate("k", "third", "first"));
            // The failed compare leaves "second", and a read through map returns it.
            Assert.Equal("second", Value(map, "k"));
            // Comparing against the value the server now holds succeeds.
            Assert.True(map.TryUpdate("k", "third", "second"));
            Assert.Equal("third", Value(new NamedMap<string, string>(name), "k"));
        }

        [Fact]
        public void TryRemoveWithoutTheValueRemovesAnyKey()
        {
            var map = new NamedMap<string, string>(NewName());
            map.TryAdd("k", "v");
            Assert.True(map.TryRemove("k"));
            // Removing the already removed key still returns true with this overload.
            Assert.True(map.TryRemove("k"));
            string value;
            Assert.False(new NamedMap<string, string>(map.MapName).TryGetValue("k", out value));
        }

        [Fact]
        public void TryRemoveWithTheValueGivesTheValueRemoved()
        {
            string name = NewName();
            var map = new NamedMap<string, string>(name);
            map.TryAdd("k", "first");
            // This map caches "first" while another client replaces it.
            new NamedMap<string, string>(name).TryUpdate("k", "second");
            string removed;
            // The removed value is the server's "second", not the "first" that map cached.
            Assert.True(map.TryRemove("k", RemoveBehavior.ReturnValue, out removed));
            Assert.Equal("second", removed);
            Assert.False(map.ContainsKey("k"));
            // Removing the absent key still returns true, with null as the removed value.
            Assert.True(map.TryRemove("k", RemoveBehavior.ReturnValue, out removed));
            Assert.Null(removed);
        }

        [Fact]
        public void ExecuteCountCountsTheKeysOfEveryPartition()
        {
            var map = new NamedMap<int, string>(NewName());
            Assert.Equal(0, map.ExecuteCount());
            // After 300 adds and one removal the count must be 299, summed over all of the map's
            // keys.
            for (int i = 0; i < 300; i++)
            {
                map.TryAdd(i, "v" + i);
            }
            map.TryRemove(5);
            Assert.Equal(299, map.ExecuteCount());
        }

        [Fact]
        public void ClearRemovesEveryKey()
        {
            var map = new NamedMap<int, int>(NewName());
            for (int i = 0; i < 50; i++)
            {
                map.TryAdd(i, i);
            }
            map.Clear();
            // After Clear the count is zero, a fresh map finds no key, and a cleared key can be
            // added again.
            Assert.Equal(0, map.ExecuteCount());
            Assert.False(new NamedMap<int, int>(map.MapName).ContainsKey(3));
            Assert.True(map.TryAdd(3, 9));
        }

        [Fact]
        public void AVersionReadBeforeAClearDoesNotMatchAfterIt()
        {
            string name = NewName();
            var map = new NamedMap<string, int>(name);
            var other = new NamedMap<string, int>(name);
            map.TryAdd("x", 1);
            // other clears the map and re-adds "x" with 2, while map still holds what it learned
            // from its own add of 1.
            other.Clear();
            other.TryAdd("x", 2);
            // The compare against 1 fails, so the re-added 2 is not overwritten.
            Assert.False(map.TryUpdate("x", 99, 1));
            Assert.Equal(2, Value(other, "x"));
        }

        [Fact]
        public void RetrieveAllKeysListsEveryKey()
        {
            var map = new NamedMap<string, int>(NewName());
            var keys = Enumerable.Range(0, 200).Select(i => "key-" + i).ToList();
            foreach (string key in keys)
            {
                map.TryAdd(key, key.Length);
            }
            map.TryRemove("key-7");
            keys.Remove("key-7");
            // Both sides are sorted, so the order in which RetrieveAllKeys returns keys does not
            // matter.
            Assert.Equal(keys.OrderBy(k => k), map.RetrieveAllKeys().OrderBy(k => k));
        }

        [Fact]
        public void PutAllCopiesEveryPairOfAnotherMap()
        {
            var source = new NamedMap<int, string>(NewName());
            var target = new NamedMap<int, string>(NewName());
            for (int i = 0; i < 100; i++)
            {
                source.TryAdd(i, "v" + i);
            }
            // Key 1 overlaps the source and key 1000 does not: 100 source keys plus key 1000 give
            // 101, and key 1 ends up holding the source's "v1".
            target.TryAdd(1, "old");
            target.TryAdd(1000, "kept");
            target.PutAll(source);
            Assert.Equal(101, target.ExecuteCount());
            Assert.Equal("v1", Value(target, 1));
            Assert.Equal("v99", Value(target, 99));
        }

        [Fact]
        public void ABulkLoaderStoresThousandsOfPairsByClose()
        {
            var map = new NamedMap<int, string>(NewName());
            // An existing key that the loader overwrites, checked below as "value-17".
            map.TryAdd(17, "old");
            BulkLoader<int, string> loader = map.CreateBulkLoader();
            for (int i = 0; i < 5000; i++)
            {
                loader.Put(i, "value-" + i);
            }
            // Larger than a whole chunk, so it is written on its own.
            string large = new string('x', 200000);
            loader.Put(5000, large);
            // All pairs are expected to be stored once Close returns; the reader is opened only
            // after it.
            loader.Close();
            var reader = new NamedMap<int, string>(map.MapName);
            // 5000 small pairs plus the large one give 5001 keys; key 17 is counted once.
            Assert.Equal(5001, reader.ExecuteCount());
            Assert.Equal(large, Value(reader, 5000));
            Assert.Equal("value-17", Value(reader, 17));
            Assert.Equal("value-4999", Value(reader, 4999));
        }

        [Fact]
        public void APutAfterCloseThrowsBulkLoaderException()
        {
            BulkLoader<int, int> loader = new NamedMap<int, int>(NewName()).CreateBulkLoader();
            loader.Put(1, 1);
            loader.Close();
            // A closed loader refuses any further Put.
            Assert.Throws<BulkLoaderException>(() => loader.Put(2, 2));
        }

        [Fact]
        public void StaleReadsComeFromTheClientCacheOnlyWithinTheCoherencyInterval()
        {
            string name = NewName();
            var map = new NamedMap<string, string>(name);
            var writer = new NamedMap<string, string>(name);
            // A 60 s coherency interval lets map answer reads from its client cache for that long.
            map.CoherencyIntervalMilliseconds = 60000;
            writer.TryAdd("k", "first");
            // This read puts "first" into map's client cache.
            Assert.Equal("first", Value(map, "k"));
            writer.TryUpdate("k", "second");
            // The writer's update is not seen, because the cached "first" is still within the
            // interval.
            Assert.Equal("first", Value(map, "k"));
            // A cache size of 0 sends the next read to the server.
            map.ClientCacheSize = 0;
            Assert.Equal("second", Value(map, "k"));

            map.ClientCacheSize = 10;
            map.CoherencyIntervalMilliseconds = 300;
            // This read puts "second" back into the cache under the 300 ms interval.
            Assert.Equal("second", Value(map, "k"));
            writer.TryUpdate("k", "third");
            // Sleeping 600 ms, twice the interval, lets the cached "second" expire, so the next
            // read fetches "third".
            Thread.Sleep(600);
            Assert.Equal("third", Value(map, "k"));
        }

        [Fact]
        public void NullArgumentsThrowArgumentNullException()
        {
            Assert.Throws<ArgumentNullException>(() => new NamedMap<string, string>(null));
            var map = new NamedMap<string, string>(NewName());
            string value;
            Assert.Throws<ArgumentNullException>(() => map.TryAdd(null, "v"));
            Assert.Throws<ArgumentNullException>(() => map.TryAdd("k", null));
            Assert.Throws<ArgumentNullException>(() => map.TryGetValue(null, out value));
            Assert.Throws<ArgumentNullException>(() => map.ContainsKey(null));
            // The casts choose between the value overload and the factory overload, which a bare
            // null would make ambiguous.
            Assert.Throws<ArgumentNullException>(() => map.GetOrAdd("k", (string)null));
            Assert.Throws<ArgumentNullException>(() => map.GetOrAdd("k", (Func<string, string>)null));
            Assert.Throws<ArgumentNullException>(() => map.AddOrUpdate("k", "v", null));
            Assert.Throws<ArgumentNullException>(() => map.AddOrUpdate("k", (Func<string, string>)null, (k, old) => old));
            Assert.Throws<ArgumentNullException>(() => map.TryUpdate("k", null, "v"));
            Assert.Throws<ArgumentNullException>(() => map.TryRemove(null));
            Assert.Throws<ArgumentNullException>(() => map.PutAll(null));
            Assert.Throws<ArgumentNullException>(() => map.CreateBulkLoader().Put("k", null));
            // None of the refused calls stored anything.
            Assert.False(map.ContainsKey("k"));
        }

        [Fact]
        public void NegativeSettingsThrowArgumentOutOfRangeException()
        {
            var map = new NamedMap<string, string>(NewName());
            Assert.Throws<ArgumentOutOfRangeException>(() => map.ClientCacheSize = -1);
            Assert.Throws<ArgumentOutOfRangeException>(() => map.CoherencyIntervalMilliseconds = -1);
            Assert.Throws<ArgumentOutOfRangeException>(() => map.MaxServerRetries = -1);
            // Refused settings leave the defaults in place: a cache size of 10000 and a coherency
            // interval of 0.
            Assert.Equal(10000, map.ClientCacheSize);
            Assert.Equal(0, map.CoherencyIntervalMilliseconds);
        }

        /// <summary>
        /// Timeout passed to the parallel operations called with one.
        /// </summary>
        private static readonly TimeSpan InvokeTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// A map on the invocation grid of "name-0".."name-29" with the values 0, 1, 2, 0, 1, 2...
        /// </summary>
        private static NamedMap<string, int> NewGridMap()
        {
            var map = new NamedMap<string, int>(NewName());
            for (int i = 0; i < 30; i++)
            {
                map.TryAdd("name-" + i, i % 3);
            }
            // The grid is attached only after the map is filled; the parallel operations below
            // need it.
            map.InvocationGrid = InvocationGrids.Get();
            return map;
        }

        [Theory]
        [InlineData(ParallelOperationTransport.UseSockets)]
        [InlineData(ParallelOperationTransport.UseSharedMemory)]
        public void InvokeEvaluatesEveryPairAndMergesTheResults(ParallelOperationTransport transport)
        {
            // Runs once per transport, so the socket path and the shared-memory path carry the
            // same job.
            var map = new NamedMap<int, int>(NewName()) { ParallelOperationTransport = transport };
            for (int i = 0; i < 300; i++)
            {
                map.TryAdd(i, 1000 * i);
            }
            map.InvocationGrid = InvocationGrids.Get();
            // The first function evaluates each pair as value + key * parameter, and the second
            // adds two partial results.
            var sum = new NamedMapInvokable<int, int, int, long>((k, v, p) => v + k * p, (a, b, p) => a + b);
            // With parameter 7 each pair gives 1000 i + 7 i, so the total is 1007 times the sum of
            // 0..299, that is 1007 * 44850 = 45163950.
            Assert.Equal(Enumerable.Range(0, 300).Sum(i => 1000L * i + 7 * i), InvocationGrids.OnNewWorkers(() => map.Invoke(sum, 7)));
        }

        /// <summary>
        /// Marked serializable, together with its Limit, for use by the parallel query.
        /// </summary>
        [Serializable]
        public class ValueAbove : QueryCondition<string, int>
        {
            public int Limit;

            public override bool CheckCondition(string key, int value)
            {
                // The key is ignored; a pair matches when its value is greater than Limit.
                return value > Limit;
            }
        }

        [Fact]
        public void ExecuteParallelQueryGivesTheKeysWhosePairsMeetTheCondition()
        {
            NamedMap<string, int> map = NewGridMap();
            // The values are i % 3, so Limit 0 keeps the 20 keys valued 1 or 2, and Limit 2 keeps
            // none.
            var expected = Enumerable.Range(0, 30).Where(i => i % 3 > 0).Select(i => "name-" + i);
            Assert.Equal(expected.OrderBy(k => k), map.ExecuteParallelQuery(new ValueAbove { Limit = 0 }, InvokeTimeout).OrderBy(k => k));
            Assert.Empty(map.ExecuteParallelQuery(new ValueAbove { Limit = 2 }));
        }

        [Fact]
        public void GetKeysForValueGivesEveryKeyOfTheValue()
        {
            NamedMap<string, int> map = NewGridMap();
            // The keys valued 1 are i = 1, 4, ..., 28, written in sorted string order, so
            // "name-10" comes before "name-4".
            Assert.Equal(new[] { "name-1", "name-10", "name-13", "name-16", "name-19", "name-22", "name-25", "name-28", "name-4", "name-7" },
                map.GetKeysForValue(1).OrderBy(k => k));
            Assert.Empty(map.GetKeysForValue(3));
        }

        [Fact]
        public void ContainsValueTellsWhetherAnyKeyHasTheValue()
        {
            NamedMap<string, int> map = NewGridMap();
            Assert.True(map.ContainsValue(2));
            Assert.False(map.ContainsValue(3));
            // Removing i = 2, 5, ..., 29 drops every key valued 2, so ContainsValue(2) becomes
            // false.
            for (int i = 2; i < 30; i += 3)
            {
                map.TryRemove("name-" + i);
            }
            Assert.False(map.ContainsValue(2));
        }

        [Fact]
        public void ParallelOperationsRefuseANullValueANegativeTimeoutAndAMapWithoutAGrid()
        {
            var nullValues = new NamedMap<string, string>(NewName()) { InvocationGrid = InvocationGrids.Get() };
            Assert.Throws<ArgumentNullException>(() => nullValues.GetKeysForValue(null));
            Assert.Throws<ArgumentNullException>(() => nullValues.ContainsValue(null));

            NamedMap<string, int> map = NewGridMap();
            var count = new NamedMapInvokable<string, int, int, int>((k, v, p) => 1, (a, b, p) => a + b);
            Assert.Throws<ArgumentOutOfRangeException>(() => map.Invoke(count, 0, TimeSpan.FromSeconds(-5)));
            Assert.Throws<ArgumentOutOfRangeException>(() => map.ExecuteParallelQuery(new ValueAbove(), TimeSpan.FromSeconds(-5)));

            map.InvocationGrid = null;
            Assert.Throws<NullReferenceException>(() => map.Invoke(count, 0));
            Assert.Throws<NullReferenceException>(() => map.ContainsValue(1));
        }

        /// <summary>
        /// A value type the BinaryFormatter cannot serialize: it is not marked serializable.
        /// </summary>
        public sealed class Celsius
        {
            public Celsius(double degrees)
            {
                Degrees = degrees;
            }

            public double Degrees { get; private set; }
        }

        [Serializable]
        public sealed class CelsiusSerializer : CustomSerializer<Celsius>
        {
            public override void Serialize(Stream stream, Celsius obj)
            {
                // Writes only the double, and Deserialize reads the same double back, so the two
                // methods must stay in step.
                new BinaryWriter(stream).Write(obj.Degrees);
            }

            public override Celsius Deserialize(Stream stream)
            {
                return new Celsius(new BinaryReader(stream).ReadDouble());
            }
        }

        [Fact]
        public void ABulkLoaderKeepsEveryPairPutFromSeveralThreads()
        {
            var map = new NamedMap<int, string>(NewName());
            BulkLoader<int, string> loader = map.CreateBulkLoader();
            // 20000 puts from parallel threads into one loader, with values of 0 to 1999
            // characters; the count checks that no pair was lost.
            System.Threading.Tasks.Parallel.For(0, 20000, i => loader.Put(i, new string('v', i % 2000)));
            loader.Close();
            Assert.Equal(20000, map.ExecuteCount());
        }

        [Fact]
        public void ParallelQueryResultsCanBeReadMoreThanOnce()
        {
            NamedMap<string, int> map = NewGridMap();
            IEnumerable<string> keys = map.ExecuteParallelQuery(new ValueAbove { Limit = 0 }, InvokeTimeout);
            // The same results are read three times, through Count, ToList and CopyTo, and must
            // give the same 20 keys each time.
            Assert.Equal(20, keys.Count());
            Assert.Equal(20, keys.ToList().Count);
            // The array is filled through CopyTo of NamedMapQueryResults, the type
            // ExecuteParallelQuery returns here.
            var array = new string[20];
            ((NamedMapQueryResults<string>)keys).CopyTo(array, 0);
            Assert.Equal(keys.OrderBy(k => k), array.OrderBy(k => k));
        }

        [Fact]
        public void InvokesWhoseEvalThrowsLeaveTheChunkBuffersToLaterInvokes()
        {
            NamedMap<string, int> map = NewGridMap();
            // Every eval throws, so each Invoke fails; the counting Invoke afterwards must still
            // count all 30 pairs as 1 each.
            var failing = new NamedMapInvokable<string, int, int, int>((k, v, p) => { throw new InvalidOperationException(); }, (a, b, p) => a + b);
            var count = new NamedMapInvokable<string, int, int, int>((k, v, p) => 1, (a, b, p) => a + b);
            Assert.Equal(30, InvocationGrids.OnNewWorkers(() =>
            {
                // More failed reads than the workers' buffer pool holds.
                for (int i = 0; i < 10; i++)
                {
                    // An eval that throws reaches the caller as MethodInvocationException.
                    Assert.Throws<MethodInvocationException>(() => map.Invoke(failing, 0, TimeSpan.FromSeconds(10)));
                }
                return map.Invoke(count, 0, InvokeTimeout);
            }));
        }

        [Fact]
        public void AMergeTreeReportsTheExceptionOfAWorkerThatFailedBeforeMerging()
        {
            // calls numbers the RunTask calls across both workers: the first call throws "leaf",
            // and every later call returns "root".
            int calls = 0;
            // A two-worker tree whose merge does nothing, so only the exception path is tested.
            var tree = new MergeTree<string>(2)
            {
                RunTask = () => { if (Interlocked.Increment(ref calls) == 1) throw new InvalidOperationException("leaf"); return "root"; },
                DoMerge = (to, from) => { }
            };
            // The second worker started runs first and checks in as the leaf; the first is the root.
            Assert.Equal("leaf", Assert.Throws<InvalidOperationException>(() => tree.Execute(new System.Threading.Tasks.TaskFactory(new LastQueuedFirst()))).Message);
        }

        /// <summary>
        /// Runs every queued task, the last queued first, on the thread that waits for one.
        /// </summary>
        private sealed class LastQueuedFirst : System.Threading.Tasks.TaskScheduler
        {
            /// <summary>
            /// A stack, so the task queued last is the first to run.
            /// </summary>
            private readonly Stack<System.Threading.Tasks.Task> _tasks = new Stack<System.Threading.Tasks.Task>();

            protected override void QueueTask(System.Threading.Tasks.Task task)
            {
                _tasks.Push(task);
            }

            /// <summary>
            /// Called when a thread waits on a task: it runs the whole stack on that thread, last
            /// queued first, then reports the task as run; QueueTask only stores tasks, so they run
            /// only from here.
            /// </summary>
            protected override bool TryExecuteTaskInline(System.Threading.Tasks.Task task, bool taskWasPreviouslyQueued)
            {
                while (_tasks.Count > 0)
                {
                    TryExecuteTask(_tasks.Pop());
                }
                return true;
            }

            protected override IEnumerable<System.Threading.Tasks.Task> GetScheduledTasks()
            {
                // Gives debuggers the stack of tasks that are still queued.
                return _tasks;
            }
        }

        [Fact]
        public void WritesScheduledOnAClosedConnectionPoolAreCancelledAndDoNotBlock()
        {
            var pool = new ServerConnectionPool(2);
            pool.Close();
            // The writes run on another task, so a write that blocked would show as Wait timing
            // out instead of hanging the test thread.
            var writes = System.Threading.Tasks.Task.Run(() =>
            {
                for (int i = 0; i < 3; i++)
                {
                    // Each of the three writes on the closed pool throws
                    // OperationCanceledException.
                    Assert.IsType<OperationCanceledException>(Record.Exception(() => { pool.ScheduleWriteOperation("test", System.Threading.Tasks.Task.FromResult(i), 1, 0); }));
                }
            });
            Assert.True(writes.Wait(TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public void AWriteWaitingForItsPartitionHoldsUpNoOtherOperation()
        {
            var pool = new ServerConnectionPool(2);
            // Left incomplete until the finally, so the writes scheduled with it stay pending.
            var pending = new System.Threading.Tasks.TaskCompletionSource<int>();
            try
            {
                // Two writes pending on partition 1, so a third one waits.
                pool.ScheduleWriteOperation("test", pending.Task, 1, 0);
                pool.ScheduleWriteOperation("test", pending.Task, 1, 0);
                // The third write waits, so it runs on its own thread; the one-second sleep lets
                // it reach its wait before the read is scheduled.
                new Thread(() => pool.ScheduleWriteOperation("test", pending.Task, 1, 0)).Start();
                Thread.Sleep(1000);
                // A read scheduled while that write waits must finish within 30 s and return 5.
                var read = System.Threading.Tasks.Task.Run(() => pool.ScheduleReadOperation("test", System.Threading.Tasks.Task.FromResult(5), 2));
                Assert.True(read.Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal(5, read.Result);
            }
            finally
            {
                // Completing pending in the finally lets the scheduled writes finish even when an
                // assert above failed.
                pending.SetResult(0);
            }
        }
    }
}
