namespace Sydavan.Client
{
    /// <summary>
    /// Selects the objects of a cache that a query or an invoke works on. Filters come from
    /// QueryableExtensions.AsFilter and the query translator; null selects every object.
    /// </summary>
    public interface IFilter
    {
    }
}
