namespace Sydavan.Client.Concurrent
{
    /// <summary>
    /// Loads many key/value pairs into a named map in chunks. Pairs may reach the map only when
    /// Close returns; a Put after Close throws BulkLoaderException.
    /// </summary>
    public abstract class BulkLoader<TKey, TValue>
    {
        /// <summary>
        /// Adds or replaces the value of a key.
        /// </summary>
        public abstract void Put(TKey key, TValue value);

        /// <summary>
        /// Sends every pair not yet sent and waits for all writes to finish.
        /// </summary>
        public abstract void Close();
    }
}
