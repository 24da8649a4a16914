/*
 * Query operation codes numbered from 1: Compare, Not, And, Or, Equals, the three tag tests, and
 * StringContains.
 */
using System.Linq.Expressions;

namespace Sydavan.Client.QuerySupport
{
    enum OpCode
    {
        Compare = 1,
        Not = 2,
        And = 3,
        Or = 4,
        Equals = 5,
        HasAnyTag = 6,
        HasAllTags = 7,
        HasTags = 8,
        StringContains = 9
    }
}
