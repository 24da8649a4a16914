/*
 * Comparison operators plus CaseSensitive and CaseInsensitive members, numbered from zero in
 * declaration order.
 */
using System.Linq.Expressions;

namespace Sydavan.Client.QuerySupport
{
    enum ComparisonOperator
    {
        Equal,
        NotEqual,
        LessThan,
        LessOrEqual,
        GreaterOrEqual,
        GreaterThan,
        CaseSensitive,
        CaseInsensitive
    }
}
