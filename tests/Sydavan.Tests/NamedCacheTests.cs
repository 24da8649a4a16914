using System;
using Sydavan.Client;
using Xunit;

namespace Sydavan.Tests
{
    /// <summary>
    /// NamedCache jobs through the public API, against the grid stand-in.
    /// </summary>
    public class NamedCacheTests
    {
        [Fact]
        public void GetCacheSharesOneCachePerName()
        {
            NamedCache cache = CacheFactory.GetCache("NamedCacheTests-shared");
            Assert.Same(cache, CacheFactory.GetCache("NamedCacheTests-shared"));
            Assert.NotSame(cache, CacheFactory.GetCache("NamedCacheTests-other"));
            Assert.Equal("NamedCacheTests-shared", cache.Name);
            var e = Assert.Throws<ArgumentException>(() => CacheFactory.GetCache(""));
            Assert.False(string.IsNullOrEmpty(e.Message));
        }
    }
}
