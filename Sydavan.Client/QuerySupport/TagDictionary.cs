/*
 * Turns tag names into bit numbers and back, using a local copy of the grid's list in which a
 * tag's index is its bit. Lookups that miss the local copy re-read the list from the grid.
 * GetBitFor adds an unknown tag by appending it to the stored list, so existing bits keep their
 * numbers. All access to the local copy happens under a lock on the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sydavan.Client.QuerySupport
{
    /// <summary>
    /// Maps a cache's tag names to bit numbers. The map is kept in the grid, in a namespace of
    /// its own beside the cache's, so every NamedCache and client of the cache shares it; an
    /// unknown tag is given the next free bit there, under the map's lock.
    /// </summary>
    internal class TagDictionary
    {
        private readonly StateServerKey _mapKey;
        private List<string> _tags = new List<string>();

        internal TagDictionary(NamedCache namedCache)
        {
            // The map's namespace name is built from the cache's AppId, so each cache has a map of
            // its own.
            uint mapAppId = StateServerKey.AppNameToId("__SYDAVAN_TAGS_" + namedCache.ApplicationNamespace.AppId, false);
            _mapKey = ApplicationNamespace.GetNamespaceFor(mapAppId).CreateKey("TagDictionary");
        }

        /// <summary>
        /// A bitmap with the bit of each tag set.
        /// </summary>
        internal SparseBitmap GetBitsCorrespondingTo(IEnumerable<string> tags)
        {
            SparseBitmap bits = new SparseBitmap();
            foreach (string tag in tags)
            {
                bits[GetBitFor(tag)] = true;
            }
            return bits;
        }

        internal string GetTagFor(int bit)
        {
            lock (this)
            {
                // A bit past the local copy may have been added by another client, so the list is
                // re-read first; a bit still unknown gives null.
                if (bit >= _tags.Count)
                {
                    Refresh();
                }
                return bit < _tags.Count ? _tags[bit] : null;
            }
        }

        internal IEnumerable<string> GetAllTags()
        {
            lock (this)
            {
                Refresh();
                // Returns a copy, so callers never see later changes to the local list.
                return _tags.ToList();
            }
        }

        private int GetBitFor(string tag)
        {
            if (tag == null)
            {
                throw new ArgumentNullException("tag");
            }
            lock (this)
            {
                // A tag already in the local copy is answered without touching the grid.
                int bit = _tags.IndexOf(tag);
                if (bit >= 0)
                {
                    return bit;
                }
                using (DataAccessor accessor = new DataAccessor(_mapKey, true))
                {
                    while (true)
                    {
                        try
                        {
                            List<string> stored = (List<string>)accessor.ReadObject(false);
                            if (stored == null)
                            {
                                // No stored map yet: create it with this tag as bit 0; if another
                                // client creates it first, ObjectExistsException sends the loop
                                // round to read theirs.
                                accessor.Create(new CreateInfo(), new List<string> { tag }, false);
                                _tags = new List<string> { tag };
                                return 0;
                            }
                            _tags = stored;
                            bit = _tags.IndexOf(tag);
                            if (bit < 0)
                            {
                                // Appending keeps every existing tag at its bit; the grown list is
                                // written back.
                                _tags.Add(tag);
                                bit = _tags.Count - 1;
                                accessor.Update(_tags, true);
                            }
                            else
                            {
                                // Another client already stored the tag, so nothing is written and
                                // the lock is released.
                                accessor.ReleaseLock();
                            }
                            return bit;
                        }
                        catch (ObjectExistsException)
                        {
                            // Another client created the map first; read it again.
                        }
                        catch (ObjectLockedException)
                        {
                            // The map is locked by another client: wait 5 ms and try again, with
                            // no limit on tries.
                            System.Threading.Thread.Sleep(5);
                        }
                    }
                }
            }
        }

        private void Refresh()
        {
            using (DataAccessor accessor = new DataAccessor(_mapKey, false))
            {
                List<string> stored = (List<string>)accessor.ReadObject(false);
                if (stored != null)
                {
                    // A missing map leaves the local copy unchanged.
                    _tags = stored;
                }
            }
        }
    }
}
