/*
 * Produces the query text for a LINQ expression tree.
 */
using System.Linq.Expressions;

namespace Sydavan.Client.QuerySupport
{
    interface IQueryText
    {
        string GetQueryText(Expression expression);
    }
}
