/*
 * Exposes the cacheConfigs section as a strongly typed ICollection of CacheConfig, built on the
 * add/remove/clear map of configuration element collections. New elements come from
 * CreateNewElement and are filed under the key that GetElementKey returns, the cache name.
 * Contains, Remove and the name indexer all look elements up by that name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Sydavan.Client.Config
{
    class CacheConfigCollection : ConfigurationElementCollection, ICollection<CacheConfig>
    {
        public override ConfigurationElementCollectionType CollectionType
        {
            get
            {
                return ConfigurationElementCollectionType.AddRemoveClearMap;
            }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new CacheConfig();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return (element as CacheConfig).CacheConfigName;
        }

        public void Add(CacheConfig item)
        {
            // Passing true makes BaseAdd throw when an element with the same name is already
            // present, instead of replacing it.
            this.BaseAdd(item, true);
        }

        public void Clear()
        {
            this.BaseClear();
        }

        public bool Contains(CacheConfig item)
        {
            // Matches by name only, so a different element with the same name counts as contained;
            // a null item throws.
            return this.BaseGet(item.CacheConfigName) != null;
        }

        public void CopyTo(CacheConfig[] array, int arrayIndex)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }
            // An arrayIndex equal to array.Length is allowed but only fits an empty collection.
            // For example, with length 5, index 3 and Count 3, the space check fails because 5 - 3
            // < 3.
            if (arrayIndex < 0 || arrayIndex > array.Length)
            {
                throw new ArgumentOutOfRangeException("arrayIndex");
            }
            if (array.Length - arrayIndex < this.Count)
            {
                throw new ArgumentException("Insufficient space in destination array.");
            }
            // Copies in the base collection's index order.
            for (var i = 0; i < this.Count; i++)
            {
                array[arrayIndex + i] = this.BaseGet(i) as CacheConfig;
            }
        }

        bool ICollection<CacheConfig>.IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(CacheConfig item)
        {
            // Any exception thrown by the base removal becomes a false return, so a failed removal
            // does not throw here. The base removal does not throw for a missing name, so that
            // is checked first.
            try
            {
                if (this.BaseGet(item.CacheConfigName) == null)
                {
                    return false;
                }
                this.BaseRemove(item.CacheConfigName);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Hides the base string indexer; an unknown name returns null, because BaseGet finds
        /// nothing.
        /// </summary>
        public new CacheConfig this[string name]
        {
            get
            {
                return BaseGet(name) as CacheConfig;
            }
        }

        /// <summary>
        /// Lazily casts each entry of the untyped base enumerator.
        /// </summary>
        IEnumerator<CacheConfig> IEnumerable<CacheConfig>.GetEnumerator()
        {
            var enumerator = base.GetEnumerator();
            while (enumerator.MoveNext())
            {
                yield return enumerator.Current as CacheConfig;
            }
        }
    }
}
