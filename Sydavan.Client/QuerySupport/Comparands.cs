/*
 * Says which side of a comparison is a property spec and which is a query spec.
 */
using System.Linq.Expressions;

namespace Sydavan.Client.QuerySupport
{
    enum Comparands
    {
        PropertySpecWithQuerySpec = 0,
        PropertySpecWithPropertySpec = 1,
        QuerySpecWithPropertySpec = 2
    }
}
