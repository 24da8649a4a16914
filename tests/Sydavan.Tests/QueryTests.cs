/*
 * Runs LINQ queries and tag queries over a cache that the constructor fills with four Stock
 * entries, one of them a SmallCap, and a plain string. xUnit makes a new instance for each test,
 * so every test gets its own cache and fresh entries. Queries filter on properties marked
 * SydavanIndex, on tags set through ITaggable extension methods, and through filters made with
 * AsFilter. Shapes such as an unindexed property, arithmetic on a property, or a type without
 * indexes are expected to throw NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sydavan.Client;
using Xunit;

namespace Sydavan.Tests
{
    [Serializable]
    public class Stock : ITaggable
    {
        /// <summary>
        /// Only the cache name is kept; NamedCache looks the cache up from it on every get.
        /// </summary>
        private string _cacheName;

        public Stock(string cacheName)
        {
            _cacheName = cacheName;
        }

        /// <summary>
        /// Ticker is the one index given HashIndexPriority.Hashable; the other indexed properties
        /// use the attribute's default.
        /// </summary>
        [SydavanIndex(HashIndexPriority.Hashable)]
        public string Ticker { get; set; }

        [SydavanIndex]
        public decimal Price { get; set; }

        [SydavanIndex]
        public int Volume { get; set; }

        [SydavanIndex]
        public bool Active { get; set; }

        /// <summary>
        /// Carries no index attribute, so a Where on Note is refused.
        /// </summary>
        public string Note { get; set; }

        /// <summary>
        /// Holds the object's tags, which the tag test sets through AddTags and queries through
        /// HasAllTags, HasAnyTag and HasTags.
        /// </summary>
        public SparseBitmap TagHolder { get; set; }

        public NamedCache NamedCache
        {
            get { return CacheFactory.GetCache(_cacheName); }
        }
    }

    [Serializable]
    public class SmallCap : Stock
    {
        public SmallCap(string cacheName) : base(cacheName)
        {
        }

        /// <summary>
        /// Exists only on the subclass and is queried through QueryObjects&lt;SmallCap&gt;.
        /// </summary>
        [SydavanIndex]
        public string Sector { get; set; }
    }

    /// <summary>
    /// Has no indexed property, so a query over this type is refused once it is enumerated.
    /// </summary>
    [Serializable]
    public class Unindexed
    {
        public int Value { get; set; }
    }

    /// <summary>
    /// Queries and tags through the public API, evaluated by the grid stand-in.
    /// </summary>
    public class QueryTests
    {
        /// <summary>
        /// A fresh GUID name for each instance, and so for each test.
        /// </summary>
        private readonly string _name = "QueryTests-" + Guid.NewGuid();
        private readonly NamedCache _cache;

        public QueryTests()
        {
            _cache = CacheFactory.GetCache(_name);
            Add(new Stock(_name) { Ticker = "AAA", Price = 10m, Volume = 100, Active = true, Note = "blue chip" });
            Add(new Stock(_name) { Ticker = "BBB", Price = 20.5m, Volume = 200, Active = false });
            Add(new SmallCap(_name) { Ticker = "CCC", Price = 3m, Volume = 300, Active = true, Sector = "tech" });
            // A stock with a null ticker: stored under the key "none", listed by Tickers as
            // "null", and matched by Ticker == null.
            Add(new Stock(_name) { Ticker = null, Price = 7m, Volume = 0, Active = true });
            // A non-Stock entry: selected by Query(null) but never returned by
            // QueryObjects<Stock>.
            _cache["plain"] = "not indexed";
        }

        private void Add(Stock stock)
        {
            _cache[stock.Ticker ?? "none"] = stock;
        }

        private static string[] Tickers(IEnumerable<Stock> stocks)
        {
            // Sorted so that assertions do not depend on the order in which results come back.
            return stocks.Select(s => s.Ticker ?? "null").OrderBy(t => t).ToArray();
        }

        [Fact]
        public void WhereOnIndexedPropertiesIsEvaluatedByTheGrid()
        {
            IQueryable<Stock> stocks = _cache.QueryObjects<Stock>();
            decimal limit = 10m;
            Assert.Equal(new[] { "AAA", "BBB", "CCC", "null" }, Tickers(stocks));
            Assert.Equal(new[] { "BBB" }, Tickers(stocks.Where(s => s.Ticker == "BBB")));
            Assert.Equal(new[] { "AAA", "CCC", "null" }, Tickers(stocks.Where(s => s.Ticker != "BBB")));
            // Price < 10 matches CCC (3) and the null ticker (7); <= also matches AAA at exactly
            // 10.
            Assert.Equal(new[] { "CCC", "null" }, Tickers(stocks.Where(s => s.Price < limit)));
            Assert.Equal(new[] { "AAA", "CCC", "null" }, Tickers(stocks.Where(s => s.Price <= limit)));
            Assert.Equal(new[] { "BBB" }, Tickers(stocks.Where(s => s.Price > limit)));
            // The int constant 10 is compared with the decimal Price.
            Assert.Equal(new[] { "AAA", "BBB" }, Tickers(stocks.Where(s => s.Price >= 10)));
            Assert.Equal(new[] { "AAA", "CCC" }, Tickers(stocks.Where(s => s.Active && s.Volume > 50)));
            Assert.Equal(new[] { "BBB", "null" }, Tickers(stocks.Where(s => !s.Active || s.Volume == 0)));
            // The null-ticker stock matches neither Contains condition.
            Assert.Equal(new[] { "AAA", "CCC" }, Tickers(stocks.Where(s => s.Ticker.Contains("A") || s.Ticker.Contains("C"))));
            Assert.Equal(new[] { "AAA", "CCC" }, Tickers(stocks.Where(s => new[] { "AAA", "CCC", "ZZZ" }.Contains(s.Ticker))));
            // Only CCC sorts after BBB, and the null ticker is not matched.
            Assert.Equal(new[] { "CCC" }, Tickers(stocks.Where(s => s.Ticker.CompareTo("BBB") > 0)));
            Assert.Equal(new[] { "null" }, Tickers(stocks.Where(s => s.Ticker == null)));
            Assert.Equal(new[] { "CCC" }, Tickers(_cache.QueryObjects<SmallCap>().Where(s => s.Sector == "tech")));
        }

        [Fact]
        public void BooleanConstantsInAWhereKeepTheirMeaning()
        {
            IQueryable<Stock> stocks = _cache.QueryObjects<Stock>();
            bool enabled = false;
            // Active != false keeps the three active stocks.
            Assert.Equal(new[] { "AAA", "CCC", "null" }, Tickers(stocks.Where(s => s.Active != false)));
            // enabled is false, so an AND with it matches nothing, and an OR with it leaves only
            // Volume > 250, which is CCC.
            Assert.Empty(stocks.Where(s => enabled && s.Volume > 50));
            Assert.Equal(new[] { "CCC" }, Tickers(stocks.Where(s => s.Volume > 250 || (enabled && s.Active))));
        }

        [Fact]
        public void AnAndOfTagBitsWithNoCommonBitIsEmpty()
        {
            var bits = new SparseBitmap { [3] = true };
            // Bits 3 and 4 have nothing in common, so their And is empty.
            Assert.True(bits.And(new SparseBitmap { [4] = true }).IsEmpty);
        }

        [Fact]
        public void KeysCountAndClientSideOperatorsFollowTheFilter()
        {
            // Volume >= 200 matches BBB (200) and CCC (300).
            var keys = _cache.QueryKeys<Stock>().Where(k => k.Value.Volume >= 200).ToList();
            Assert.Equal(new[] { "BBB", "CCC" }, keys.Select(k => k.Value.Ticker).OrderBy(t => t));
            Assert.Equal(new[] { "BBB", "CCC" }, keys.Select(k => k.GetStringKey()).OrderBy(t => t));
            // Three stocks are active; of those, AAA (10) and the null ticker (7) have a price
            // above 5 but CCC (3) does not, which gives 2.
            Assert.Equal(3, _cache.QueryObjects<Stock>().Count(s => s.Active));
            Assert.Equal(2, _cache.QueryObjects<Stock>().Where(s => s.Active).Count(s => s.Price > 5));
            // BBB has the highest price, 20.5.
            Assert.Equal("BBB", _cache.QueryObjects<Stock>().OrderByDescending(s => s.Price).Select(s => s.Ticker).First());
        }

        [Fact]
        public async Task FiltersSelectKeysSyncAndAsync()
        {
            IFilter filter = _cache.QueryObjects<Stock>().Where(s => s.Price > 5).AsFilter();
            // Price > 5 matches AAA, BBB and the null-ticker stock, whose key is "none".
            string[] expected = { "AAA", "BBB", "none" };
            Assert.Equal(expected, _cache.Query(filter).Cast<CachedObjectId>().Select(k => k.GetStringKey()).OrderBy(k => k));
            Assert.Equal(expected, (await _cache.QueryAsync(filter)).Cast<CachedObjectId>().Select(k => k.GetStringKey()).OrderBy(k => k));
            // A null filter selects every key, including the SmallCap "CCC" and the plain string.
            Assert.Equal(new[] { "AAA", "BBB", "CCC", "none", "plain" }, _cache.Query(null).Cast<CachedObjectId>().Select(k => k.GetStringKey()).OrderBy(k => k));
            Assert.Equal(new[] { "BBB" }, Tickers(await _cache.QueryAsync(_cache.QueryObjects<Stock>().Where(s => s.Price > 20))));
            // QueryKeys<SmallCap> selects only the SmallCap entry.
            Assert.Equal(new[] { "CCC" }, (await _cache.QueryAsync(_cache.QueryKeys<SmallCap>())).Select(k => k.GetStringKey()));
        }

        [Fact]
        public void TagsAreKeptWithTheObjectAndQueried()
        {
            var aaa = (Stock)_cache["AAA"];
            aaa.AddTags("energy", "dividend");
            // Tags are kept on the object, so it is stored again for the change to reach the
            // cache.
            _cache["AAA"] = aaa;
            var bbb = (Stock)_cache["BBB"];
            bbb.AddTags("energy");
            _cache["BBB"] = bbb;

            Assert.Equal(new[] { "dividend", "energy" }, ((Stock)_cache["AAA"]).GetTags().OrderBy(t => t));
            Assert.True(aaa.HasAllTags("energy", "dividend"));
            Assert.False(bbb.HasAnyTag("dividend", "growth"));
            Assert.True(bbb.HasTags(new[] { "energy" }, new[] { "dividend" }));
            // The list includes "growth", which was named only in the HasAnyTag call above and was
            // not given to any object.
            Assert.Equal(new[] { "dividend", "energy", "growth" }, _cache.GetAllTags().OrderBy(t => t));

            IQueryable<Stock> stocks = _cache.QueryObjects<Stock>();
            Assert.Equal(new[] { "AAA" }, Tickers(stocks.Where(s => s.HasAllTags("energy", "dividend"))));
            Assert.Equal(new[] { "AAA", "BBB" }, Tickers(stocks.Where(s => s.HasAnyTag("energy", "growth"))));
            // HasTags takes the required tags, then the excluded ones: BBB has energy and lacks
            // dividend, while AAA has both.
            Assert.Equal(new[] { "BBB" }, Tickers(stocks.Where(s => s.HasTags(new[] { "energy" }, new[] { "dividend" }))));
            Assert.Empty(stocks.Where(s => s.HasAllTags("unknown")));

            // Once "energy" is removed from AAA and AAA is stored again, only BBB still has that
            // tag.
            aaa.RemoveTags("energy");
            _cache["AAA"] = aaa;
            Assert.Equal(new[] { "BBB" }, Tickers(stocks.Where(s => s.HasAnyTag("energy"))));
            Assert.Throws<ArgumentNullException>(() => ((Stock)null).AddTags("x"));
            Assert.Throws<ArgumentNullException>(() => aaa.HasAllTags((IEnumerable<string>)null));
        }

        [Fact]
        public void QueriesTheLibraryCannotRunAreRefused()
        {
            // The interface is refused by QueryObjects itself; the other cases are refused only
            // when the query is enumerated.
            Assert.Throws<NotSupportedException>(() => _cache.QueryObjects<ITaggable>());
            Assert.Throws<NotSupportedException>(() => _cache.QueryObjects<Unindexed>().ToList());
            Assert.Throws<NotSupportedException>(() => _cache.QueryObjects<Stock>().Where(s => s.Note == "blue chip").ToList());
            Assert.Throws<NotSupportedException>(() => _cache.QueryObjects<Stock>().Where(s => s.Price * 2 > 10).ToList());
            Assert.Throws<ArgumentNullException>(() => QueryableExtensions.AsFilter<Stock>(null));
            // A queryable that does not come from a cache cannot be turned into a filter.
            Assert.Throws<ArgumentException>(() => new[] { 1 }.AsQueryable().AsFilter());
            Assert.Throws<NotSupportedException>(() => _cache.QueryAsync(new[] { 1 }.AsQueryable()).GetAwaiter().GetResult());
        }
    }
}
