namespace Sydavan.Client.QuerySupport
{
    internal class QuerySpecCollection : TypedIndexCollection
    {
        /// <summary>
        /// The cast assumes that only TypedIndexValue entries are ever stored in the base
        /// collection.
        /// </summary>
        internal new TypedIndexValue this[int slot] { get { return (TypedIndexValue)base[slot]; } }
    }
}
