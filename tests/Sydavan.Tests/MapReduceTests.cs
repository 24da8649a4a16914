/*
 * Runs a word count as MapReduce jobs over a NamedMap of 400 random lines, with this process as
 * host and worker on the invocation grid from InvocationGrids. The mapper and reducer also emit
 * marker keys containing a space from Setup and Cleanup, so the output mixes word counts with
 * per-task markers. CountWords splits them by that space: it compares the words with a count made
 * locally and the markers with the number of map tasks. Other tests vary the combiner, static or
 * instance call and transport. They also use serializers that fail when shared between threads,
 * and check how failing, slow or null inputs end a job.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Sydavan.Client;
using Sydavan.Client.Concurrent;
using Sydavan.Client.Concurrent.MapReduce;
using Xunit;

namespace Sydavan.Tests
{
    /// <summary>
    /// MapReduce jobs through NamedMap.RunMapReduce, with this process as the grid stand-in's
    /// host and worker: a word count over a few hundred lines.
    /// </summary>
    [Collection(InvocationGrids.Collection)]
    public class MapReduceTests
    {
        /// <summary>
        /// Used by the ordinary jobs; the timeout tests pass their own, shorter ones.
        /// </summary>
        private static readonly TimeSpan JobTimeout = TimeSpan.FromSeconds(60);

        // Keys with a space cannot be words: the mapper and reducer emit them from Setup and
        // Cleanup.
        private const string MapSetup = "map setup";
        private const string MapCleanup = "map cleanup";
        /// <summary>
        /// The reduce markers end in a space and get a Guid appended in every task, so each reduce
        /// task adds a distinct key and counting keys by prefix counts tasks. The map markers are
        /// fixed keys whose summed values count tasks.
        /// </summary>
        private const string ReduceSetup = "reduce setup ";
        private const string ReduceCleanup = "reduce cleanup ";

        private static readonly string[] Words = { "alpha", "beta", "gamma", "delta", "epsilon", "zeta", "eta", "theta", "iota", "kappa", "lambda" };

        /// <summary>
        /// A new map of 400 lines of 1 to 12 words each.
        /// </summary>
        private static NamedMap<int, string> NewLines(ParallelOperationTransport transport = ParallelOperationTransport.UseSockets,
            CustomSerializer<int> keys = null, CustomSerializer<string> values = null)
        {
            var lines = new NamedMap<int, string>("MapReduceTests-" + Guid.NewGuid(), keys, values) { ParallelOperationTransport = transport };
            // Seed 7 makes the lines the same on every run.
            var random = new Random(7);
            for (int i = 0; i < 400; i++)
            {
                // 1 + Next(12) gives 1 to 12 words per line, under keys 0 to 399.
                lines.TryAdd(i, string.Join(" ", Enumerable.Range(0, 1 + random.Next(12)).Select(n => Words[random.Next(Words.Length)])));
            }
            // The invocation grid from InvocationGrids.Get runs this map's jobs.
            lines.InvocationGrid = InvocationGrids.Get();
            return lines;
        }

        private static Dictionary<string, int> Contents(NamedMap<string, int> map)
        {
            // Reads every key back into a plain dictionary and asserts that each value is present.
            return map.RetrieveAllKeys().ToDictionary(k => k, k => { int v; Assert.True(map.TryGetValue(k, out v)); return v; });
        }

        [Serializable]
        public class WordMapper : Mapper<int, string, string, int>
        {
            public override void Setup(IContext<string, int> context)
            {
                // Every map task emits this once, so after reduction its value is the number of
                // map tasks.
                context.Emit(MapSetup, 1);
            }

            public override void Map(int key, string line, IContext<string, int> context)
            {
                // The lines were joined with single spaces from non-empty words, so splitting
                // never yields an empty word.
                foreach (string word in line.Split(' '))
                {
                    context.Emit(word, 1);
                }
            }

            public override void Cleanup(IContext<string, int> context)
            {
                context.Emit(MapCleanup, 1);
            }
        }

        [Serializable]
        public class SumCombiner : Combiner<string, int>
        {
            public override int Combine(string key, IEnumerable<int> values)
            {
                // Summing partial sums gives the same total however often it is applied before the
                // reducer.
                return values.Sum();
            }
        }

        [Serializable]
        public class SumReducer : Reducer<string, int, string, int>
        {
            public override void Setup(IContext<string, int> context)
            {
                context.Emit(ReduceSetup + Guid.NewGuid(), 1);
            }

            public override void Reduce(string key, IEnumerable<int> values, IContext<string, int> context)
            {
                // Adds up the 1s from the mapper, or the partial sums from the combiner when there
                // is one.
                context.Emit(key, values.Sum());
            }

            public override void Cleanup(IContext<string, int> context)
            {
                context.Emit(ReduceCleanup + Guid.NewGuid(), 1);
            }
        }

        /// <summary>
        /// Runs the word count and checks the counts against those counted here, and that Setup
        /// and Cleanup ran once for every map and reduce task.
        /// </summary>
        private static void CountWords(Combiner<string, int> combiner, bool staticForm,
            ParallelOperationTransport transport = ParallelOperationTransport.UseSockets)
        {
            NamedMap<int, string> lines = NewLines(transport);
            var counts = new NamedMap<string, int>("MapReduceTests-counts-" + Guid.NewGuid());
            // Either form is expected to return true; staticForm picks the static overload, which
            // takes the source map first.
            Assert.True(InvocationGrids.OnNewWorkers(() => staticForm
                ? NamedMap<int, string>.RunMapReduce(lines, counts, new WordMapper(), combiner, new SumReducer(), JobTimeout)
                : lines.RunMapReduce(counts, new WordMapper(), combiner, new SumReducer(), JobTimeout)));

            // The expected counts come from the lines read back from the map, so they match
            // whatever the map holds.
            var expected = new Dictionary<string, int>();
            foreach (int key in lines.RetrieveAllKeys())
            {
                string line;
                Assert.True(lines.TryGetValue(key, out line));
                foreach (string word in line.Split(' '))
                {
                    int n;
                    expected.TryGetValue(word, out n);
                    expected[word] = n + 1;
                }
            }
            Dictionary<string, int> output = Contents(counts);
            // Words contain no spaces, so dropping the keys with a space leaves exactly the word
            // counts.
            Assert.Equal(expected.OrderBy(p => p.Key), output.Where(p => !p.Key.Contains(" ")).OrderBy(p => p.Key));

            // Map setup and cleanup each sum to the number of map tasks. The test expects as many
            // reduce tasks, each adding one setup and one cleanup key.
            int mapTasks = output[MapSetup];
            Assert.True(mapTasks > 0);
            Assert.Equal(mapTasks, output[MapCleanup]);
            Assert.Equal(mapTasks, output.Keys.Count(k => k.StartsWith(ReduceSetup)));
            Assert.Equal(mapTasks, output.Keys.Count(k => k.StartsWith(ReduceCleanup)));
        }

        [Fact]
        public void AWordCountWithACombinerGivesTheExactCounts()
        {
            CountWords(new SumCombiner(), false);
        }

        [Fact]
        public void AWordCountWithoutACombinerGivesTheExactCounts()
        {
            CountWords(null, true);
        }

        [Fact]
        public void AWordCountThroughSharedMemoryGivesTheExactCounts()
        {
            CountWords(new SumCombiner(), false, ParallelOperationTransport.UseSharedMemory);
        }

        /// <summary>
        /// Like a serializer that reuses a buffer, one instance must not be read with by two
        /// threads; it fails when a second thread does. It takes a while to make, like one that
        /// loads a schema.
        /// </summary>
        [Serializable]
        public class OneThreadSerializer<T> : CustomSerializer<T>
        {
            /// <summary>
            /// Not serialized, so every deserialized copy starts with no reader. A copy per worker
            /// passes, and one shared copy fails once a second thread reads with it.
            /// </summary>
            [NonSerialized]
            private Thread _reader;

            public OneThreadSerializer()
            {
                Thread.Sleep(100);
            }

            public override void Serialize(Stream stream, T obj)
            {
                new BinaryFormatter().Serialize(stream, obj);
            }

            public override T Deserialize(Stream stream)
            {
                // The first reader claims the instance with CompareExchange. On that first call
                // the exchange returns null and ?? substitutes the current thread. Any later call
                // from a different thread sees the stored thread and throws.
                if ((Interlocked.CompareExchange(ref _reader, Thread.CurrentThread, null) ?? Thread.CurrentThread) != Thread.CurrentThread)
                    throw new InvalidOperationException("Two threads read with one serializer.");
                return (T)new BinaryFormatter().Deserialize(stream);
            }
        }

        [Fact]
        public void MapWorkersReadTheirSplitsWithSerializersOfTheirOwn()
        {
            NamedMap<int, string> lines = NewLines(keys: new OneThreadSerializer<int>(), values: new OneThreadSerializer<string>());
            var counts = new NamedMap<string, int>("MapReduceTests-counts-" + Guid.NewGuid());
            // Success with these serializers shows that each map worker reads with its own
            // instances. The key check only expects all eleven words to appear.
            Assert.True(lines.RunMapReduce(counts, new WordMapper(), null, new SumReducer(), JobTimeout));
            Assert.Equal(Words.OrderBy(w => w), Contents(counts).Keys.Where(k => !k.Contains(" ")).OrderBy(k => k));
        }

        /// <summary>
        /// Calls Reset on the enumerator of its values, as a reducer that reads them twice may.
        /// </summary>
        [Serializable]
        public class ResettingReducer : SumReducer
        {
            public override void Reduce(string key, IEnumerable<int> values, IContext<string, int> context)
            {
                // Reset on a fresh enumerator of the values is expected to throw
                // NotSupportedException, which fails the job.
                values.GetEnumerator().Reset();
                base.Reduce(key, values, context);
            }
        }

        [Fact]
        public void AReducerThatResetsItsValuesFailsTheJobWithNotSupportedException()
        {
            // More reduce tasks than processors, so some wait for the slot of one that failed.
            InvocationGrid grid = new InvocationGridBuilder("MapReduceTests-grid") { MaxInvokeWorkerThreads = 2 * Environment.ProcessorCount }.Load();
            try
            {
                NamedMap<int, string> lines = NewLines();
                lines.InvocationGrid = grid;
                var counts = new NamedMap<string, int>("MapReduceTests-counts-" + Guid.NewGuid());
                // The reducer's exception arrives as the inner exception of
                // MethodInvocationException.
                var e = Assert.Throws<MethodInvocationException>(() => lines.RunMapReduce(counts, new WordMapper(), null, new ResettingReducer(), JobTimeout));
                Assert.IsType<NotSupportedException>(e.InnerException);
            }
            finally
            {
                // Unloads the grid built here even when an assert fails.
                grid.Unload();
            }
        }

        [Serializable]
        public class ThrowingMapper : WordMapper
        {
            public override void Map(int key, string line, IContext<string, int> context)
            {
                throw new InvalidOperationException("map");
            }
        }

        [Fact]
        public void JobsWhoseMapperThrowsFailWithItsExceptionAndLeaveTheReadBuffersToLaterJobs()
        {
            NamedMap<int, string> lines = NewLines();
            var counts = new NamedMap<string, int>("MapReduceTests-counts-" + Guid.NewGuid());
            // Three runs in a row must each fail with the mapper's own exception and not with some
            // other error. This shows that a failed job leaves the read buffers usable.
            for (int i = 0; i < 3; i++)
            {
                var e = Assert.Throws<MethodInvocationException>(() => lines.RunMapReduce(counts, new ThrowingMapper(), null, new SumReducer(), TimeSpan.FromSeconds(20)));
                Assert.IsType<InvalidOperationException>(e.InnerException);
            }
        }

        /// <summary>
        /// Holds every Map call until a given time.
        /// </summary>
        [Serializable]
        public class WaitingMapper : WordMapper
        {
            public DateTime Until;

            public override void Map(int key, string line, IContext<string, int> context)
            {
                // Worked out on every call, so each Map call returns soon after Until, however
                // late it starts.
                TimeSpan wait = Until - DateTime.UtcNow;
                if (wait > TimeSpan.Zero)
                    Thread.Sleep(wait);
                base.Map(key, line, context);
            }
        }

        [Fact]
        public void AJobThatLeavesNoWholeSecondOfItsTimeoutForTheReducePhaseThrowsMapReduceException()
        {
            NamedMap<int, string> lines = NewLines();
            var counts = new NamedMap<string, int>("MapReduceTests-counts-" + Guid.NewGuid());
            // Every Map call waits until 2.2 s from now, so the map phase ends within the 2.9 s
            // timeout but leaves less than a whole second of it for the reduce phase.
            var mapper = new WaitingMapper { Until = DateTime.UtcNow.AddSeconds(2.2) };
            // The job throws MapReduceException with "timed out" in its message and writes nothing
            // to counts.
            var e = Assert.Throws<MapReduceException>(() => lines.RunMapReduce(counts, mapper, null, new SumReducer(), TimeSpan.FromSeconds(2.9)));
            Assert.Contains("timed out", e.Message);
            Assert.Equal(0, counts.ExecuteCount());
        }

        [Fact]
        public void NullArgumentsThrowArgumentNullException()
        {
            var lines = new NamedMap<int, string>("MapReduceTests-" + Guid.NewGuid());
            var counts = new NamedMap<string, int>("MapReduceTests-counts-" + Guid.NewGuid());
            // Each required argument throws when null: the output map, the mapper, the reducer,
            // and the source map for the static form. The combiner may be null.
            Assert.Throws<ArgumentNullException>(() => lines.RunMapReduce<string, int, string, int>(null, new WordMapper(), null, new SumReducer(), JobTimeout));
            Assert.Throws<ArgumentNullException>(() => lines.RunMapReduce(counts, null, null, new SumReducer(), JobTimeout));
            Assert.Throws<ArgumentNullException>(() => lines.RunMapReduce(counts, new WordMapper(), null, null, JobTimeout));
            Assert.Throws<ArgumentNullException>(() => NamedMap<int, string>.RunMapReduce(null, counts, new WordMapper(), null, new SumReducer(), JobTimeout));
        }
    }
}
