/*
 * Lets an object carry an optimistic concurrency version that can be read and replaced.
 */
namespace Sydavan.Client
{
    public interface IOptimisticConcurrencyVersionHolder
    {
        OptimisticConcurrencyVersion OptimisticConcurrencyVersion { get; set; }
    }
}
