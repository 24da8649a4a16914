/*
 * Builds an IFilter from a LINQ expression tree.
 */
using System.Linq.Expressions;

namespace Sydavan.Client.QuerySupport
{
    interface IFilterProvider
    {
        IFilter GetFilter(Expression expression);
    }
}
