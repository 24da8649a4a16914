using System;
using System.Collections.Generic;

namespace Sydavan.Client
{
	/// <summary>
	/// TagExtensions is a simple static class providing extension methods
	/// for tagging and testing containment relationship using tags.
	/// </summary>
	public  static class TagExtensions
	{
        #region HasTags group
        // query methods for querying all of the tagged objects with a specified
        // tag or collection of tags
        public static bool HasAllTags(this ITaggable cachedObject, params String[] tags)
        {
            return cachedObject.HasAllTags((IEnumerable<string>)tags);
        }

        public static bool HasAllTags(this ITaggable cachedObject, IEnumerable<string> tags)
        {
            if (cachedObject == null)
            {
                throw new ArgumentNullException("cachedObject");
            }

            if (tags == null)
            {
                throw new ArgumentNullException("tags");
            }

            SparseBitmap objectTags = cachedObject.TagHolder;
            if (objectTags == null)
            {
                // An untagged object is treated as having no tags, so HasAllTags holds only when
                // the requested tags map to no set bits.
                objectTags = new SparseBitmap(0);
            }


            SparseBitmap testTags =
                cachedObject.NamedCache.TagDictionary.GetBitsCorrespondingTo(tags);

            return objectTags.MatchesAll(testTags);
        }

        public static bool HasAnyTag(this ITaggable cachedObject, params string[] tags)
        {
            return cachedObject.HasAnyTag((IEnumerable<string>)tags);
        }

        public static bool HasAnyTag(this ITaggable cachedObject, IEnumerable<string> tags)
        {
            if (cachedObject == null)
            {
                throw new ArgumentNullException("cachedObject");
            }

            if (tags == null)
            {
                throw new ArgumentNullException("tags");
            }

            SparseBitmap objectTags = cachedObject.TagHolder;
            if (objectTags == null)
            {
                objectTags = new SparseBitmap(0);
            }

            SparseBitmap testTags =
                cachedObject.NamedCache.TagDictionary.GetBitsCorrespondingTo(tags);

            return objectTags.MatchesAny(testTags);
        }

        public static bool HasTags(this ITaggable cachedObject,
            IEnumerable<String> tagsSet, IEnumerable<string> tagsNotSet)
        {
            if (cachedObject == null)
            {
                throw new ArgumentNullException("cachedObject");
            }

            if (tagsSet == null)
            {
                tagsSet = GetEmptyEnumerable<string>();
            }

            if (tagsNotSet == null)
            {
                tagsNotSet = GetEmptyEnumerable<string>();
            }


            SparseBitmap objectTags = cachedObject.TagHolder;
            if (objectTags == null)
            {
                objectTags = new SparseBitmap(0);
            }

            SparseBitmap testBitsSet = cachedObject.NamedCache.TagDictionary.GetBitsCorrespondingTo(tagsSet);
            SparseBitmap testBitsNotSet = cachedObject.NamedCache.TagDictionary.GetBitsCorrespondingTo(tagsNotSet);

            // A tag listed as both required and forbidden can never be met, so the answer is false
            // before any mask is built.
            if (testBitsSet.MatchesAny(testBitsNotSet))
            {
                // impossible to accomplish, since the same tag can't be both
                // required and forbidden at the same time.
                return false;
            }

            // To check both the required and the forbidden tags, we OR the
            // two sets together into a mask and match under that mask.

            SparseBitmap mask = new SparseBitmap(testBitsSet);
            mask.Or(testBitsNotSet);

            // Under the mask, required bits must be set and forbidden bits clear, because
            // forbidden positions are 0 in testBitsSet.
            return objectTags.MatchesAllUnderMask(mask, testBitsSet);
        }
        #endregion // Has group

        #region Add group
        // methods to add tags to this object
        public static void AddTags(this ITaggable cachedObject, params string[] tags)
        {
            cachedObject.AddTags((IEnumerable<string>)tags);
        }

        public static void AddTags(this ITaggable cachedObject, IEnumerable<string> tags)
        {
            if (cachedObject == null)
            {
                throw new ArgumentNullException("cachedObject");
            }

            // Tag bits are resolved outside the lock; only the read and write of TagHolder happen
            // inside it.
            SparseBitmap tagBits =
                cachedObject.NamedCache.TagDictionary.GetBitsCorrespondingTo(tags);

            // lock on the whole object, because we are updating its entry in the cached obj iterator
            lock (cachedObject)
            {
                SparseBitmap origBits = cachedObject.TagHolder;
                if (origBits == null)
                {
                    cachedObject.TagHolder = tagBits;
                }
                else
                {
                    // Or changes tagBits in place and returns it, so the object then holds the
                    // bitmap just built from the dictionary.
                    cachedObject.TagHolder = tagBits.Or(origBits);
                }
            }
        }
        #endregion // AddGroup

        #region Remove group
        // methods to remove tags to this object
        public static void RemoveTags(this ITaggable cachedObject, params string[] tags)
        {
            cachedObject.RemoveTags((IEnumerable<string>)tags);
        }

        public static void RemoveTags(this ITaggable cachedObject, IEnumerable<string> tags)
        {
            if (cachedObject == null)
            {
                throw new ArgumentNullException("cachedObject");
            }

            SparseBitmap tagBits =
                cachedObject.NamedCache.TagDictionary.GetBitsCorrespondingTo(tags);

            // lock on the whole object, because we are updating its entry in the cached obj iterator
            lock(cachedObject)
            {
                SparseBitmap origBits = cachedObject.TagHolder;
                if (origBits == null)
                {
                    return;
                }

                // Clear changes the held bitmap in place rather than replacing it.
                origBits.Clear(tagBits);
                if (origBits.IsEmpty)
                {
                    // An emptied bitmap is replaced by null, the same state as an object that was
                    // never tagged.
                    cachedObject.TagHolder = null;
                }
            }
        }
        #endregion // Remove Group

        #region GetTags
        public static IEnumerable<string> GetTags(this ITaggable cachedObject)
        {
            if (cachedObject == null)
            {
                throw new ArgumentNullException("cachedObject");
            }

            SparseBitmap objectBits = null;

            lock (cachedObject)
            {
                objectBits = cachedObject.TagHolder;

                if (objectBits != null)
                {
                    // copy the object so we can enumerate it outside the lock
                    // on the primary object.
                    objectBits = new SparseBitmap(objectBits);
                }
            }

            if (objectBits == null)
            {
                yield break;
            }

            // Once we have a snapshot of the tags on the object, enumerate it and map to their
            // tag values.
            for (int i = 0; i < objectBits.BitLength; i++)
            {
                if (objectBits[i])
                {
                    yield return cachedObject.NamedCache.TagDictionary.GetTagFor(i);
                }
            }
        }
        #endregion // GetTags

        private static IEnumerable<T> GetEmptyEnumerable<T>()
        {
            yield break;
        }
    } // class TagExtensions
} // namespace Sydavan.Client
