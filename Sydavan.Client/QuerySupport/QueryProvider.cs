/*
 * Turns a LINQ expression tree over cached items of type T into a server filter and runs it
 * against the named cache's application namespace. Each call to Translate builds a fresh
 * translator. Its result carries the filter and a client-side transform delegate, plus the
 * evaluation and merge methods for invoke queries. Execute picks one of five private generic
 * runners from the result's flags, closes it over the needed types and calls it through
 * reflection. It then unwraps any TargetInvocationException so callers see the runner's own
 * exception. ExecuteAsync handles only plain queries.
 */
using Sydavan.Client.QuerySupport;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Sydavan.Client.QuerySupport
{
    /// <summary>
    /// Used to translate a Linq expression tree into a query filter and execute it
    /// </summary>
    internal class QueryProvider<T> : QueryProviderBase, IFilterProvider
    {
        /// <summary>
        /// Each closed QueryProvider&lt;T&gt; has its own copies of these static fields, so the
        /// name lookups run once per element type. The strings must match the private runner method
        /// names below, or GetMethod returns null.
        /// </summary>
        static MethodInfo runInvokeOnly = typeof(QueryProvider<T>).GetMethod("RunInvokeOnly", BindingFlags.Instance | BindingFlags.NonPublic);
        static MethodInfo runInvokeMerge = typeof(QueryProvider<T>).GetMethod("RunInvokeMerge", BindingFlags.Instance | BindingFlags.NonPublic);
        static MethodInfo runPmiFilter = typeof(QueryProvider<T>).GetMethod("RunPmiFilter", BindingFlags.Instance | BindingFlags.NonPublic);
        static MethodInfo runQuery = typeof(QueryProvider<T>).GetMethod("RunQuery", BindingFlags.Instance | BindingFlags.NonPublic);
        static MethodInfo runCount = typeof(QueryProvider<T>).GetMethod("RunCount", BindingFlags.Instance | BindingFlags.NonPublic);

        internal NamedCache NamedCache { get; private set; }

        public QueryProvider(NamedCache namedCache)
        {
            NamedCache = namedCache;
        }
        public override string GetQueryText(Expression expression)
        {
            IFilter filter = GetFilter(expression);
            if (filter is QueryExpression)
            {
                // A QueryExpression filter is given the indexed-property manager for T when it is
                // turned into text; any other filter uses its own ToString.
                return (filter as QueryExpression).ToString(IndexedPropertiesManager.GetManager(typeof(T)));
            }
            else
            {
                return filter.ToString();
            }
        }

        public async Task<TResult> ExecuteAsync<TResult>(Expression expression, CancellationToken cancellationToken)
        {
            try
            {
                TranslatorResult queryTranslation = Translate(expression);
                // Invoke and merge queries have no async runner here, so they are refused before
                // anything reaches the server.
                if (queryTranslation.EvalMethod != null)
                {
                    throw new NotSupportedException("Async execution of invoke/merge not supported");
                }
                Type returnType = queryTranslation.ClientSideTransforms.Method.ReturnType;
                return await RunQueryAsync<TResult>(queryTranslation, cancellationToken);
            }
            catch (TargetInvocationException tiex)
            {
                // We need the reflection calls to use InnerExceptions rather than wrap reflection exceptions, but we have to rethrow it for the call stack as a different exception in order to preserve the internal CallStack.
                try
                {
                    FieldInfo remoteStackTrace = typeof(Exception).GetField("_remoteStackTraceString", BindingFlags.Instance | BindingFlags.NonPublic);
                    remoteStackTrace.SetValue(tiex.InnerException, tiex.InnerException.StackTrace + Environment.NewLine);
                }
                finally
                {
                    // Because this is in finally, the inner exception is thrown even if the field
                    // lookup or SetValue itself throws, which would otherwise replace it.
                    throw tiex.InnerException;
                }
            }
        }

        public override object Execute(Expression expression)
        {
            try
            {
                TranslatorResult queryTranslation = Translate(expression);
                if (queryTranslation.EvalMethod != null)
                {
                    MethodInfo method;
                    // A void-typed expression has no result to return, so only the invoke runs and
                    // Execute returns null.
                    if (expression.Type == typeof(void))
                    {
                        method = runInvokeOnly.MakeGenericMethod(queryTranslation.InvokeParamType);
                    }
                    else if (queryTranslation.IsPmiFilter)
                    {
                        // The type arguments are the invoke parameter type, the merge method's
                        // return type as the merged result R, and the client-side transform's
                        // return type as the final result RT.
                        method = runPmiFilter.MakeGenericMethod(queryTranslation.InvokeParamType,
                            queryTranslation.MergeMethod.Method.ReturnType,
                            queryTranslation.ClientSideTransforms.Method.ReturnType);
                    }
                    else
                    {
                        method = runInvokeMerge.MakeGenericMethod(queryTranslation.InvokeParamType,
                            queryTranslation.MergeMethod.Method.ReturnType,
                            queryTranslation.ClientSideTransforms.Method.ReturnType);
                    }
                    return method.Invoke(this, new object[] { queryTranslation });
                }
                else
                {
                    // Without an evaluation method the query is either a count, whose transforms
                    // take a long, or a plain query, whose transforms take the returned sequence.
                    // In both cases the transform's return type closes the generic runner.
                    if (queryTranslation.IsCount)
                    { 
                        Type returnTypeCnt = queryTranslation.ClientSideTransforms.Method.ReturnType;
                        MethodInfo methodCnt = runCount.MakeGenericMethod(returnTypeCnt);
                        return methodCnt.Invoke(this, new object[] { queryTranslation });
                    }
                    else
                    {
                        Type returnType = queryTranslation.ClientSideTransforms.Method.ReturnType;
                        MethodInfo method = runQuery.MakeGenericMethod(returnType);
                        return method.Invoke(this, new object[] { queryTranslation });
                    }
                }
            }
            catch (TargetInvocationException tiex)
            {
                // We need the reflection calls to use InnerExceptions rather than wrap reflection exceptions, but we have to rethrow it for the call stack as a different exception in order to preserve the internal CallStack.
                try
                {
                    FieldInfo remoteStackTrace = typeof(Exception).GetField("_remoteStackTraceString", BindingFlags.Instance | BindingFlags.NonPublic);
                    remoteStackTrace.SetValue(tiex.InnerException, tiex.InnerException.StackTrace + Environment.NewLine);
                }
                finally
                {
                    throw tiex.InnerException;
                }
            }

        }

        private async Task<R> RunQueryAsync<R>(TranslatorResult queryTranslation, CancellationToken cancellationToken)
        {
            // This cast requires ClientSideTransforms to be a Func<IEnumerable, R>; any other
            // delegate type throws InvalidCastException here, which reaches the caller unwrapped
            // by Execute's catch.
            Func<IEnumerable, R> transforms = (Func<IEnumerable, R>)queryTranslation.ClientSideTransforms;
            IEnumerable result = await NamedCache.ApplicationNamespace.QueryAsync(queryTranslation.Filter, cancellationToken);
            return transforms(result);
        }
        
        private R RunQuery<R>(TranslatorResult queryTranslation)
        {
            Func<IEnumerable, R> transforms = (Func<IEnumerable, R>)queryTranslation.ClientSideTransforms;
            var result = NamedCache.ApplicationNamespace.Query(queryTranslation.Filter); // calls the SYDAVAN server
            return transforms(result);	//calls Select (and any other transforms)
        }

        private R RunCount<R>(TranslatorResult queryTranslation)
        {
            // Count queries carry a transform over a long, so the server's count goes through the
            // same client-side step as query results.
            Func<long, R> transforms = (Func<long, R>)queryTranslation.ClientSideTransforms;
            var result = NamedCache.ApplicationNamespace.Count(queryTranslation.Filter); // calls the SYDAVAN server
            return transforms(result);	//calls Select (and any other transforms)


        }

        private object RunInvokeOnly<P>(TranslatorResult queryTranslation)
        {

            // The invoke parameter is stored untyped and is cast to P here; the runner returns
            // null so it fits Execute's object result.
            NamedCache.QueryableInvokeHelper<P>(queryTranslation.Filter, queryTranslation.InvokeTimeout, (P)queryTranslation.InvokeParam, queryTranslation.EvalMethod);
            return null;
        }
        private RT RunInvokeMerge<P, R, RT>(TranslatorResult queryTranslation)
        {
            Func<R, RT> transforms = (Func<R, RT>)queryTranslation.ClientSideTransforms;
            R mergedResult = NamedCache.QueryableInvokeHelper<P, R>(queryTranslation.Filter, queryTranslation.InvokeTimeout, (P)queryTranslation.InvokeParam, queryTranslation.EvalMethod, queryTranslation.MergeMethod);
            return transforms(mergedResult);
        }

        private RT RunPmiFilter<P, R, RT>(TranslatorResult queryTranslation)
        {
            Func<R, RT> transforms = (Func<R, RT>)queryTranslation.ClientSideTransforms;
            R mergedResult = NamedCache.QueryablePmiFilterHelper<P, R>(queryTranslation.Filter, queryTranslation.InvokeTimeout, (P)queryTranslation.InvokeParam, queryTranslation.EvalMethod, queryTranslation.MergeMethod);

            // If we got a null result, swap back to the empty enumeration
            if (mergedResult == null)
            {
                // A null merge result is replaced by an empty StateServerKey sequence before the
                // transforms run. The cast through object succeeds only when R can hold an
                // IEnumerable<StateServerKey>; otherwise it throws InvalidCastException.
                mergedResult = (R)(object)Enumerable.Empty<StateServerKey>();
            }
            return transforms(mergedResult);
        }

        public IFilter GetFilter(Expression expression)
        {
            // Translates the whole expression again and keeps only the filter, discarding the
            // transforms and invoke details.
            return Translate(expression).Filter;
        }

        /// <summary>
        /// Uses a visitor to translate the linq Expression tree and generates our internal filter query tree
        /// </summary>
        /// <returns></returns>
        private TranslatorResult Translate(Expression expression)
        {
            // A new translator is built for every call, so no translation state carries over
            // between queries.
            return new QueryExpressionTranslator<T>(NamedCache).Translate(expression);
        }
    }
}
