/*
 * Wraps a value with its server version and the local time in milliseconds when it was wrapped.
 * NamedMap compares that time with its coherency interval to decide whether a cached copy is still
 * usable.
 */
namespace Sydavan.Client.Concurrent
{
    internal class ObjectWithVersionAndTimeStamp<TValue>
    {
        private int version;
        private long timestamp;
        private TValue obj;
        public ObjectWithVersionAndTimeStamp(int version, TValue obj)
        {
            this.version = version;
            this.obj = obj;
            this.timestamp = Utils.CurrentTimeMillis();
        }

        public int GetVersion()
        {
            return version;
        }

        public long GetTimestamp()
        {
            return timestamp;
        }

        public TValue GetObject()
        {
            return obj;
        }
    }
}
