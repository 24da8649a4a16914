/*
 * Wraps a non-session StateServerKey as the identity of a cached object: equality, hashing and
 * text all come from the key. Value resolves the NamedCache for the key's AppId through
 * CacheFactory and calls Get on it. Both constructors reject session keys, and one also stamps a
 * data-accessor type index on the key.
 */
using System;

namespace Sydavan.Client
{
    /// <summary>
    /// Holds an identifier which identifies an object in the cache.
    /// </summary>
    [Serializable]
    public class CachedObjectId : System.IEquatable<CachedObjectId>
    {
        private readonly StateServerKey _key;

        public StateServerKey Key { get { return _key; } }

        internal CachedObjectId(StateServerKey key)
        {
            if (key.IsSessionKey)
            {
                throw new NotSupportedException(StringResources.ERR_CantUseSessionKey);
            }
            _key = key;
        }

        internal CachedObjectId(StateServerKey key, int dataAccessorFactoryTypeIndex)
        {
            if (key.IsSessionKey)
            {
                throw new NotSupportedException(StringResources.ERR_CantUseSessionKey);
            }
            _key = key;
            _key.TypeIndex = dataAccessorFactoryTypeIndex;
        }

        public override bool Equals(object o)
        {
            var coi = o as CachedObjectId;
            if (coi == null)
            {
                return false;
            }

            return _key == coi._key;
        }

        public static bool operator ==(CachedObjectId a, CachedObjectId b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            // The casts to object make these reference comparisons, so the check does not call
            // this operator again.
            if (a == (object)null || b == (object)null)
            {
                return false;
            }
            //
            // True semantic equality is what we want
            //
            return a._key == b._key;
        }

        public static bool operator !=(CachedObjectId a, CachedObjectId b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Hashes the key alone, matching Equals and ==, which compare only the keys.
        /// </summary>
        public override int GetHashCode()
        {
            return _key.GetHashCode();
        }

        public override string ToString()
        {
            return _key.ToString();
        }

        public string GetStringKey()
        {
            return _key.GetKeyString();
        }

        internal uint AppId
        {
            get { return _key.AppId; }
        }

        internal NamedCache NamedCache
        {
            // GetCache creates a NamedCache when none exists for this AppId, so reading NamedCache
            // or Value can construct one.
            get { return CacheFactory.GetCache(this.AppId); }
        }

        public object Value
        {
            get { return this.NamedCache.Get(this); }
        }

        public bool Equals(CachedObjectId other)
        {
            if (other == (object)null)
            {
                return false;
            }

            return _key == other._key;
        }
    }
}
