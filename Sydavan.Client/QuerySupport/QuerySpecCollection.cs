/*
 * Gives read-only slot access to a typed index collection.
 */
namespace Sydavan.Client.QuerySupport
{
    internal class QuerySpecCollection : TypedIndexCollection
    {
        /// <summary>
        /// Reads pass through to the base indexer.
        /// </summary>
        internal new TypedIndexValue this[int slot] { get { return base[slot]; } }
    }
}
