namespace Sydavan.Client.Concurrent
{
    /// <summary>
    /// The hash that places a serialized key in a partition.
    /// </summary>
    internal static class Hash
    {
        /// <summary>
        /// 32-bit FNV-1a of the bytes: the same bytes give the same hash in every process, and the
        /// hash is unsigned, so its remainder is a valid partition index.
        /// </summary>
        public static uint GetHash(byte[] bytes)
        {
            uint hash = 2166136261;
            foreach (byte b in bytes)
            {
                hash = (hash ^ b) * 16777619;
            }
            return hash;
        }
    }
}
