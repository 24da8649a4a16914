using System;
using System.Linq;
using Sydavan.Client.QuerySupport;

namespace Sydavan.Client
{
    /// <summary>
    /// A collection of extension methods which enable keys and objects to be processed 
    /// in parallel on distributed cache instances.
    /// </summary>
    public static class DistributedParallelExtensions
    {
        #region Method singletons

        /// <summary>
        /// Shared default options with a zero timeout, used by the overloads that take no options.
        /// </summary>
        private static readonly DistributedParallelOptions s_distributedParallelOptions =
            new DistributedParallelOptions();

        #endregion

        #region ForEach

        /// <summary>
        /// Process an <see cref="IQueryable{T}"/> — which may be obtained via <see cref="NamedCache.GetObjects{T}()"/>
        /// or <see cref="NamedCache.GetKeys{T}()"/> and optionally filtered by
        /// one or methods that defines the Where(...) extension method — in parallel on distributed cache instances.
        /// </summary>
        /// <typeparam name="T">
        /// The type of query result: either <see cref="CachedObjectId"/> or the type of object in cache.
        /// </typeparam>
        /// <typeparam name="P">The type of a parameter. May be used to initialize or change thread local state.</typeparam>
        /// <typeparam name="R">The type of a local, per-thread result.</typeparam>
        /// <param name="source">
        /// The <see cref="IQueryable{T}"/> used to let users provide an expression-based filter.
        /// Only <see cref="NamedCache.GetObjects{T}()"/> or <see cref="NamedCache.GetKeys{T}()"/>
        /// with optional Where clauses are allowed as inputs here.
        /// </param>
        /// <param name="param">User defined parameter. May be used to initialize or change thread local state.</param>
        /// <param name="localInit">
        /// The user defined function used to initialize a per-thread R.
        /// </param>
        /// <param name="body">
        /// The user defined callback which receives the query result, the P param and the
        /// per-thread value as parameters.
        /// The return value must be of type R and the method must be thread-safe.
        /// </param>
        /// <param name="merge">
        /// The call back to merge the results from the various nodes/ threads returning a single
        /// result. This callback is user defined.
        /// Method must be thread-safe.
        /// </param>
        /// <returns>
        /// Returns the merged value.
        /// </returns>
        public static R ForEach<T, P, R>(
            this IQueryable<T> source,
            P param,
            Func<R> localInit,
            Func<T, P, R, R> body,
            Func<R, R, R> merge)
        {
            return ForEach<T, P, R>(source, s_distributedParallelOptions, param, localInit, body, merge);
        }

        public static R ForEach<T, P, R>(
            this IQueryable<T> source,
            DistributedParallelOptions options,
            P param,
            Func<R> localInit,
            Func<T, P, R, R> body,
            Func<R, R, R> merge)
        {
            // Turns the query into a filter before the cache is looked up; sources not built on
            // QueryProvider fail in GetCache.
            var filter = source.AsFilter();
            return GetCache(source).Invoke(filter, options, param, localInit, body, merge);
        }

        public static R ForEach<T, P, R>(
            this IQueryable<T> source,
            P param,
            Func<R> localInit,
            Func<T, P, BodyState, R, R> body,
            Func<R, R, R> merge)
        {
            return ForEach<T, P, R>(source, s_distributedParallelOptions, param, localInit, body, merge);
        }

        public static R ForEach<T, P, R>(
            this IQueryable<T> source,
            DistributedParallelOptions options,
            P param,
            Func<R> localInit,
            Func<T, P, BodyState, R, R> body,
            Func<R, R, R> merge)
        {
            var filter = source.AsFilter();
            return GetCache(source).Invoke(filter, options, param, localInit, body, merge);
        }

        /// <summary>
        /// Only queries created by NamedCache.GetObjects or GetKeys have the provider needed here;
        /// anything else throws ArgumentException.
        /// </summary>
        private static 	NamedCache GetCache<T>(IQueryable<T> source)
        {
            var provider = source.Provider as QueryProvider<T>;
            if (provider == null)
            {
                throw new ArgumentException(
                    string.Format(
                        "The IQueryable source is a {0} which does not derive from {1}. Try using NamedCache.GetObjects<T>() or NamedCache.GetKeys<T>() followed only by one or more Where clauses.", 
                        source.GetType().FullName, typeof(QueryFilter<T>).FullName),
                    "filter");
            }

            // We must use the same NamedCache instance that was used as
            // the query source in order to to guarantee that the calling
            // thread's TransactionContext (if its in a TransactionScope)
            // is used to found a matching transaction when the query 
            // is issued.
            return provider.NamedCache;
        }

        #endregion
    }

    /// <summary>
    /// Provides additional options to the distributed parallel methods.
    /// </summary>
    public class DistributedParallelOptions
    {
        #region Constructors

        /// <summary>
        /// Constructs the distributed parallel option instance.
        /// </summary>
        public DistributedParallelOptions()
        {
            // Zero is the default timeout passed along to Invoke.
            Timeout = TimeSpan.Zero;
        }


        #endregion

        #region Properties 

        /// <summary>
        /// Timeout value                       
        /// </summary>
        public TimeSpan Timeout { get; set; }

        #endregion
    }
}
