using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Sydavan.Client.QuerySupport
{
    /// <summary>
    /// A query over the objects or keys of a cache. It holds an expression tree and the provider
    /// that translates and runs it; nothing is sent to the server until it is enumerated or a
    /// LINQ operator that returns a single value runs it.
    /// </summary>
    /// <remarks>
    /// A query created from a provider alone is a query root: its expression is a constant whose
    /// value is the query itself and whose type is QueryFilter&lt;T&gt;, which is how the
    /// translator recognises the root. The element type T need not be the provider's own type:
    /// a key query is a QueryFilter&lt;CachedObjectId&lt;X&gt;&gt; over a provider for X.
    /// </remarks>
    /// <typeparam name="T">Type of element in the query results.</typeparam>
    public class QueryFilter<T> : IOrderedQueryable<T>, IFilter
    {
        private readonly IQueryProvider provider;
        private readonly Expression expression;

        /// <summary>
        /// Creates a query root over the provider.
        /// </summary>
        internal QueryFilter(IQueryProvider provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }
            this.provider = provider;
            // The constant is typed QueryFilter<T>, not IQueryable<T>; the translator matches
            // the root on that type.
            this.expression = Expression.Constant(this);
        }

        /// <summary>
        /// Creates a query for an expression built by LINQ operators on another query of the
        /// provider. The expression must produce an IQueryable&lt;T&gt;.
        /// </summary>
        internal QueryFilter(IQueryProvider provider, Expression expression)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }
            if (expression == null)
            {
                throw new ArgumentNullException("expression");
            }
            if (!typeof(IQueryable<T>).IsAssignableFrom(expression.Type))
            {
                throw new ArgumentOutOfRangeException("expression", string.Format("The expression type '{0}' is not assignable to '{1}'.", expression.Type, typeof(IQueryable<T>)));
            }
            this.provider = provider;
            this.expression = expression;
        }

        /// <summary>
        /// The expression tree of the query.
        /// </summary>
        public Expression Expression
        {
            get { return expression; }
        }

        /// <summary>
        /// The type of element in the query results.
        /// </summary>
        public Type ElementType
        {
            get { return typeof(T); }
        }

        /// <summary>
        /// The provider that translates and runs the query.
        /// </summary>
        public IQueryProvider Provider
        {
            get { return provider; }
        }

        /// <summary>
        /// Runs the query; each call runs it again.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)provider.Execute(expression)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)provider.Execute(expression)).GetEnumerator();
        }

        /// <summary>
        /// Returns the text of the translated query when the provider can give one. The query is
        /// translated, but not run.
        /// </summary>
        public override string ToString()
        {
            IQueryText queryText = provider as IQueryText;
            if (queryText != null)
            {
                return queryText.GetQueryText(expression);
            }
            return base.ToString();
        }
    }
}
