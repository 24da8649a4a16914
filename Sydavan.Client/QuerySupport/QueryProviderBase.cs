using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Sydavan.Client.QuerySupport
{
    /// <summary>
    /// The IQueryProvider plumbing shared by query providers: queries are created as
    /// <see cref="QueryFilter{T}"/> over this provider, and a derived provider only supplies the
    /// execution and the text form of an expression.
    /// </summary>
    internal abstract class QueryProviderBase : IQueryProvider, IQueryText
    {
        protected QueryProviderBase()
        {
        }

        /// <summary>
        /// Wraps the expression in a query whose element type is S.
        /// </summary>
        public IQueryable<S> CreateQuery<S>(Expression expression)
        {
            return new QueryFilter<S>(this, expression);
        }

        /// <summary>
        /// Wraps the expression in a QueryFilter of the expression's element type, which is found
        /// at run time. An exception thrown by the QueryFilter constructor is rethrown as itself,
        /// not wrapped in TargetInvocationException.
        /// </summary>
        public IQueryable CreateQuery(Expression expression)
        {
            if (expression == null)
            {
                throw new ArgumentNullException("expression");
            }
            Type elementType = TypeHelper.GetElementType(expression.Type);
            try
            {
                // The QueryFilter constructors are internal, so non-public constructors must be
                // included in the search.
                return (IQueryable)Activator.CreateInstance(
                    typeof(QueryFilter<>).MakeGenericType(elementType),
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new object[] { this, expression },
                    null);
            }
            catch (TargetInvocationException tie)
            {
                // Capture keeps the inner exception's original stack trace on the rethrow.
                ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
                throw;
            }
        }

        /// <summary>
        /// Runs the expression and casts the result to S. A null result for a value type S
        /// throws NullReferenceException.
        /// </summary>
        public S Execute<S>(Expression expression)
        {
            return (S)Execute(expression);
        }

        public abstract string GetQueryText(Expression expression);

        public abstract object Execute(Expression expression);
    }
}
