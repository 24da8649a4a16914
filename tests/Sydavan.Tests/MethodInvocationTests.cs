/*
 * Runs parallel method invocation against a cache of stocks in two sectors. Each test builds its
 * own uniquely named cache with NewStockCache, then selects the tech stocks through a LINQ filter.
 * It checks the merged results, the per-object side effects and the dispositions each eval sets.
 * The static s_seen counter is shared by the Action-style checks, so each check resets it first
 * and updates it with Interlocked so that concurrent eval calls cannot lose an increment.
 * InvocationGrids provides the collection name that serialises grid users, a reusable grid, and a
 * helper that resets buffer pools around an operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Sydavan.Client;
using Sydavan.Client.Concurrent;
using Xunit;

namespace Sydavan.Tests
{
    /// <summary>
    /// Parallel method invocation, distributed ForEach, invocation grids and posted events,
    /// through the public API, with this process as the grid stand-in's host and worker.
    /// </summary>
    [Collection(InvocationGrids.Collection)]
    public class MethodInvocationTests
    {
        /// <summary>
        /// Used for every invoke here except the one-tick calls, which are meant to time out.
        /// </summary>
        private static readonly TimeSpan InvokeTimeout = TimeSpan.FromSeconds(30);

        [Serializable]
        public class Stock
        {
            /// <summary>
            /// Indexed so that a query can filter on it; the Where clause in Tech filters on
            /// Sector.
            /// </summary>
            [SydavanIndex]
            public string Sector { get; set; }

            [SydavanIndex]
            public int Quantity { get; set; }
        }

        /// <summary>
        /// A new cache holding 12 "tech" stocks of quantity 1..12 and 8 "energy" stocks of
        /// quantity 100, under the keys "tech-1".. and "energy-1"...
        /// </summary>
        private static NamedCache NewStockCache()
        {
            // The GUID gives every test a cache of its own. GetCache hands back the same cache for
            // the same name, so a shared name would mix objects and counts between tests.
            NamedCache cache = CacheFactory.GetCache("MethodInvocationTests-" + Guid.NewGuid());
            // Tech quantities run 1..12, so they sum to 12·13/2 = 78, the base of most expected
            // totals below.
            for (int i = 1; i <= 12; i++)
                cache.Add("tech-" + i, new Stock { Sector = "tech", Quantity = i });
            // The energy stocks never match the tech filter, so the cache holds 20 objects and 8
            // remain once every tech stock is deleted.
            for (int i = 1; i <= 8; i++)
                cache.Add("energy-" + i, new Stock { Sector = "energy", Quantity = 100 });
            return cache;
        }

        /// <summary>
        /// Converts the LINQ Where into an IFilter, which the NamedCache.Invoke overloads take;
        /// each call builds a fresh filter.
        /// </summary>
        private static IFilter Tech(NamedCache cache)
        {
            return cache.QueryObjects<Stock>().Where(s => s.Sector == "tech").AsFilter();
        }

        /// <summary>
        /// Accumulator for the eval-only invokes, which return nothing to merge.
        /// </summary>
        private static int s_seen;

        [Fact]
        public void InvokeRunsEvalAndMergeOnEveryMatchAndAppliesTheDisposition()
        {
            NamedCache cache = NewStockCache();

            // Each of the 12 matches returns Quantity·2, and the sum merge gives 2·78 = 156.
            Assert.Equal(2 * 78, cache.Invoke<Stock, int, int>(Tech(cache), 2, (s, p) => s.Quantity * p, (a, b) => a + b, InvokeTimeout));

            // Eval with EvalArgs: Update writes the changed target back.
            Assert.Equal(12, cache.Invoke<Stock, int, int>(Tech(cache), 1000, (s, p, ea) =>
            {
                // Adds the parameter, 1000, to each match; tech-5 goes from 5 to 1005.
                s.Quantity += p;
                ea.ObjectDisposition = EvalObjectDisposition.Update;
                // Returning 1 per match makes the merged sum a count of the matches, 12.
                return 1;
            }, (a, b) => a + b, InvokeTimeout));
            // The value read back from the cache shows that the in-eval change persisted.
            Assert.Equal(1005, ((Stock)cache["tech-5"]).Quantity);

            // Eval only: the Action runs once per match.
            s_seen = 0;
            // Adds p = 1 once per match, so 12 matches leave s_seen at 12.
            cache.Invoke<Stock, int>(Tech(cache), 1, (s, p) => Interlocked.Add(ref s_seen, p), InvokeTimeout);
            Assert.Equal(12, s_seen);

            // Eval only with EvalArgs and a null parameter: Delete removes the target.
            cache.Invoke<Stock, string>(Tech(cache), null, (s, p, ea) => ea.ObjectDisposition = EvalObjectDisposition.Delete, InvokeTimeout);
            // tech-5 was one of the matches, so it is gone; the count of 8 that follows is the
            // energy stocks alone.
            Assert.Null(cache["tech-5"]);
            Assert.Equal(8, cache.Count);
        }

        [Fact]
        public void SingleObjectInvokeRunsOnTheOneObject()
        {
            NamedCache cache = NewStockCache();
            // The same id drives every single-object call and every read below.
            CachedObjectId id = cache.CreateKey("tech-3");

            // tech-3 has quantity 3, so 3·10 = 30.
            Assert.Equal(30, cache.SingleObjectInvoke<Stock, int, int>(id, 10, (s, p) => s.Quantity * p, InvokeTimeout));
            // The eval returns the quantity after the update, 3 + 4 = 7.
            Assert.Equal(7, cache.SingleObjectInvoke<Stock, int, int>(id, 4, (s, p, ea) =>
            {
                s.Quantity += p;
                ea.ObjectDisposition = EvalObjectDisposition.Update;
                return s.Quantity;
            }, InvokeTimeout));
            Assert.Equal(7, ((Stock)cache[id]).Quantity);

            s_seen = 0;
            // Exchange keeps the quantity seen by the single call, 7, which was written back by
            // the Update disposition above.
            cache.SingleObjectInvoke<Stock, int>(id, 0, (s, p) => Interlocked.Exchange(ref s_seen, s.Quantity), InvokeTimeout);
            Assert.Equal(7, s_seen);
            cache.SingleObjectInvoke<Stock, int>(id, 0, (s, p, ea) => ea.ObjectDisposition = EvalObjectDisposition.Delete, InvokeTimeout);
            Assert.Null(cache[id]);
        }

        [Fact]
        public void LinqInvokeMergeActionAndInvokeFilterRunOnTheMatches()
        {
            NamedCache cache = NewStockCache();
            IQueryable<Stock> tech = cache.QueryObjects<Stock>().Where(s => s.Sector == "tech");

            // Invoke yields the per-object results and Merge folds them: the sum of (Quantity + 1)
            // over 12 stocks is 78 + 12 = 90.
            Assert.Equal(78 + 12, tech.Invoke(InvokeTimeout, 1, (s, p) => s.Quantity + p).Merge((a, b) => a + b));

            s_seen = 0;
            // p = 2 for each of 12 matches gives 24.
            tech.Invoke(InvokeTimeout, 2, (s, p) => { Interlocked.Add(ref s_seen, p); });
            Assert.Equal(24, s_seen);

            // InvokeFilter keeps the objects whose eval returns true, here quantities 10, 11 and
            // 12. They are sorted before the comparison so that the result order does not matter.
            Assert.Equal(new[] { 10, 11, 12 }, tech.InvokeFilter(InvokeTimeout, 9, (s, p) => s.Quantity > p).ToList().Select(s => s.Quantity).OrderBy(q => q));
        }

        [Fact]
        public void OneDelegateServesAsAFilterAndAsAMergedEval()
        {
            NamedCache cache = NewStockCache();
            // One Func<Stock, int, bool> fits both the filter overload and the eval-with-merge
            // overload.
            Func<Stock, int, bool> above = (s, p) => s.Quantity > p;

            Assert.Equal(3, cache.QueryObjects<Stock>().Where(s => s.Sector == "tech").InvokeFilter(InvokeTimeout, 9, above).ToList().Count);
            // The && merge is false because quantities 1..9 fail Quantity > 9.
            Assert.False(cache.Invoke<Stock, int, bool>(Tech(cache), 9, above, (a, b) => a && b, InvokeTimeout));
        }

        [Fact]
        public void AnInvokeLeftNoTimeBySlotWaitGivesTheSlotBack()
        {
            NamedCache cache = NewStockCache();

            // Ten invokes with a one-tick timeout; each is expected to time out, and the catch
            // ignores that.
            for (int i = 0; i < 10; i++)
            {
                try { cache.Invoke<Stock, int, int>(Tech(cache), 0, (s, p) => 1, (a, b) => a + b, TimeSpan.FromTicks(1)); }
                catch (Sydavan.Client.TimeoutException) { }
            }
            // A full invoke afterwards still reaches all 12 matches, which it could not do if the
            // timed-out calls had kept their slots.
            Assert.Equal(12, cache.Invoke<Stock, int, int>(Tech(cache), 0, (s, p) => 1, (a, b) => a + b, InvokeTimeout));
        }

        [Fact]
        public void AnExceptionInEvalReachesTheCallerAsMethodInvocationException()
        {
            NamedCache cache = NewStockCache();

            // The eval's exception comes back wrapped, and its type and message survive as
            // InnerException.
            var e = Assert.Throws<MethodInvocationException>(() =>
                cache.Invoke<Stock, int, int>(Tech(cache), 0, (s, p) => { throw new InvalidOperationException("eval failed"); }, (a, b) => a + b, InvokeTimeout));
            Assert.IsType<InvalidOperationException>(e.InnerException);
            Assert.Equal("eval failed", e.InnerException.Message);
        }

        /// <summary>
        /// Lacks [Serializable], so it cannot be passed as an invoke parameter.
        /// </summary>
        private class NotSerializable
        {
        }

        [Fact]
        public void ANullDelegateOrANonSerializableParameterIsRefused()
        {
            NamedCache cache = NewStockCache();

            // The cast to a typed null picks the eval-and-merge overload, whose argument check
            // names "evalMethod".
            var e = Assert.Throws<ArgumentNullException>(() => cache.Invoke<Stock, int, int>(Tech(cache), 0, (Func<Stock, int, int>)null, (a, b) => a + b, InvokeTimeout));
            Assert.Equal("evalMethod", e.ParamName);
            var e2 = Assert.Throws<ArgumentException>(() => cache.Invoke<Stock, NotSerializable>(Tech(cache), new NotSerializable(), (s, p) => { }, InvokeTimeout));
            Assert.Equal("param", e2.ParamName);
        }

        [Fact]
        public void ForEachFoldsEachBatchFromLocalInitAndMergesThroughTheAutomaticGrid()
        {
            NamedCache cache = NewStockCache();
            IQueryable<Stock> tech = cache.QueryObjects<Stock>().Where(s => s.Sector == "tech");

            // The timeout travels in the options for ForEach, rather than as an argument.
            var options = new DistributedParallelOptions { Timeout = InvokeTimeout };

            // Each batch starts from LocalInit's 0 and adds Quantity + 1 per object, and the batch
            // totals are summed: 78 + 12 = 90.
            Assert.Equal(78 + 12, tech.ForEach(options, 1, () => 0, (s, p, sum) => sum + s.Quantity + p, (a, b) => a + b));
            // No grid was assigned to this cache, so the ForEach above must have set one.
            Assert.NotNull(cache.InvocationGrid);

            // The body marks each object for deletion through its batch state and counts it; the
            // batch counts merge to 12, and the 8 energy stocks remain.
            Assert.Equal(12, tech.ForEach(options, 0, () => 0, (s, p, bs, count) =>
            {
                bs.ObjectDisposition = EvalObjectDisposition.Delete;
                return count + 1;
            }, (a, b) => a + b));
            Assert.Equal(8, cache.Count);
        }

        /// <summary>
        /// Receives the builder's InitializerArgument so the test can see that Load ran the
        /// Initializer.
        /// </summary>
        private static object s_initializedWith;

        private static void InitializeGrid(object argument)
        {
            s_initializedWith = argument;
        }

        [Fact]
        public void AnInvocationGridLoadsRunsInvokesAndUnloads()
        {
            NamedCache cache = NewStockCache();
            // A two-minute linger is accepted; the builder refuses anything under a minute (see
            // TheGridBuilderRefusesBadArguments).
            var builder = new InvocationGridBuilder("MethodInvocationTests-grid")
            {
                LingerTime = TimeSpan.FromMinutes(2),
                MaxInvokeWorkerThreads = 2,
                Initializer = InitializeGrid,
                InitializerArgument = "ready"
            };
            builder.AddDependency(typeof(Stock));

            // The initializer has run by the time Load returns, which the next assert checks.
            InvocationGrid grid = builder.Load();
            Assert.Equal("ready", s_initializedWith);
            Assert.False(grid.IsUnloaded);
            Assert.Contains(grid, InvocationGrid.LoadedInvocationGrids);
            Assert.Equal(grid, builder.GetIfExists());

            cache.InvocationGrid = grid;
            // With the explicit grid the eval returns the quantities unchanged, so the sum is 78.
            Assert.Equal(78, cache.Invoke<Stock, int, int>(Tech(cache), 0, (s, p) => s.Quantity, (a, b) => a + b, InvokeTimeout));

            // Unload also detaches the grid from the cache, marks it unloaded, and drops it from
            // both lookups checked below.
            grid.Unload();
            Assert.Null(cache.InvocationGrid);
            Assert.True(grid.IsUnloaded);
            Assert.Null(builder.GetIfExists());
            Assert.DoesNotContain(grid, InvocationGrid.LoadedInvocationGrids);

            InvocationGrid other = new InvocationGridBuilder("MethodInvocationTests-other").Load();
            // UnloadAll ends every grid in the process, including those loaded by other tests,
            // which is why these tests share one collection.
            InvocationGrid.UnloadAll();
            Assert.Empty(InvocationGrid.LoadedInvocationGrids);
            Assert.True(other.IsUnloaded);
        }

        [Fact]
        public void TheGridBuilderRefusesBadArguments()
        {
            // A null name, a 256-character name, a linger under a minute and a negative cache size
            // are each refused.
            Assert.Throws<ArgumentNullException>(() => new InvocationGridBuilder((string)null));
            Assert.Throws<ArgumentException>(() => new InvocationGridBuilder(new string('g', 256)));
            var builder = new InvocationGridBuilder("MethodInvocationTests-args");
            Assert.Throws<ArgumentOutOfRangeException>(() => builder.LingerTime = TimeSpan.FromSeconds(59));
            Assert.Throws<ArgumentOutOfRangeException>(() => builder.MaxWorkerCacheKB = -1);
        }

        /// <summary>
        /// Records each event it receives; errors and completion are ignored.
        /// </summary>
        private class Collector : IObserver<Event>
        {
            public readonly List<Event> Events = new List<Event>();
            public void OnNext(Event value) { Events.Add(value); }
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }

        [Fact]
        public void APostedEventReachesTheSubscribersOfTheCache()
        {
            NamedCache cache = NewStockCache();
            var collector = new Collector();
            // Disposing the subscription at the end of the block stops further delivery to the
            // collector.
            using (cache.GetEventSource().Subscribe(collector))
            {
                CachedObjectId id = cache.CreateKey("tech-1");
                // The payload is an arbitrary three-byte array that is compared back byte for
                // byte.
                cache.PostEvent(id, "price changed", new byte[] { 1, 2, 3 }, InvokeTimeout);

                // Checked right after PostEvent returns, so the test expects exactly one delivery
                // to have completed by then.
                Event posted = Assert.Single(collector.Events);
                Assert.Equal(id, posted.ObjectId);
                Assert.Same(cache, posted.NamedCache);
                Assert.Equal("price changed", posted.EventInfo);
                Assert.Equal(new byte[] { 1, 2, 3 }, posted.Payload);
            }
        }
    }

    /// <summary>
    /// One invocation grid for the tests of other areas. The tests that use grids run one at a
    /// time, in one collection, since InvocationGrid.UnloadAll ends every grid of the process.
    /// </summary>
    public static class InvocationGrids
    {
        /// <summary>
        /// The name that the [Collection] attributes share, so xUnit runs all grid-using classes
        /// one after another.
        /// </summary>
        public const string Collection = "Invocation grids";

        /// <summary>
        /// Kept between tests so that one grid is reused.
        /// </summary>
        private static InvocationGrid s_grid;

        public static InvocationGrid Get()
        {
            // Reloads when no grid exists yet or when another test unloaded it, for example
            // through UnloadAll.
            if (s_grid == null || s_grid.IsUnloaded)
                s_grid = new InvocationGridBuilder("Sydavan.Tests-grid").Load();
            return s_grid;
        }

        /// <summary>
        /// Runs a parallel operation as on workers started for it. A worker keeps its first
        /// buffer pool settings, such as the transport, for its life, and this process is the
        /// worker of every run.
        /// </summary>
        public static T OnNewWorkers<T>(Func<T> operation)
        {
            // Resetting before the operation lets it start with fresh pool settings.
            ChunkBufferPoolFactory.ResetBufferPools();
            try
            {
                return operation();
            }
            finally
            {
                // The finally resets again even when the operation throws, so its settings never
                // carry over to later tests.
                ChunkBufferPoolFactory.ResetBufferPools();
            }
        }
    }
}
