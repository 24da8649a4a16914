/*
 * Kinds of query operand; None is zero, so it is the enum's default.
 */
using System.Linq.Expressions;

namespace Sydavan.Client.QuerySupport
{
    enum SydavanOperandType
    {
        None = 0, 
        QuerySpecValue = 1,
        PropertySpecValue = 2,
        TagValues = 3
    }
}
