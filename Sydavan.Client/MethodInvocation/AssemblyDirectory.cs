/*
 * Keeps a sorted map from assembly names to GUIDs, ordered by a case-insensitive comparison of
 * full names, and compares such maps by content. Equality needs the same keys with equal GUIDs.
 * Contains checks whether another directory is a subset of this one. GetNewerVersion scans the
 * keys that match on name, culture and public key token for a strictly higher version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Collections;

namespace Sydavan.Client.MethodInvocation
{
  [Serializable()]
  internal sealed class AssemblyDirectory : SortedList<AssemblyName, Guid>
  {
    /// <summary>
    /// Shared by every instance; both sorting and key lookup use its full-name ordering, so two
    /// keys that differ only in case collide.
    /// </summary>
    private static AssemblyNameComparer _comparer = new AssemblyNameComparer();

    public AssemblyDirectory() : base(5, _comparer)
    { }

    public override bool Equals(object obj)
    {
      if (obj == null)
        return false;

      // Exact type check, so a plain SortedList holding the same entries is never equal.
      if (obj.GetType() != typeof(AssemblyDirectory))
        return false;

      AssemblyDirectory other = (AssemblyDirectory)obj;

      if (other.Count != this.Count)
        return false;

      foreach (KeyValuePair<AssemblyName, Guid> item in this)
      {
        Guid otherValue;
        if (!other.TryGetValue(item.Key, out otherValue))
          return false;

        if (!item.Value.Equals(otherValue))
          return false;
      }


      return true;
    }

    public override int GetHashCode()
    {
      // Equal directories always have equal counts, so this stays consistent with Equals, though
      // every directory of one size shares a hash.
      return this.Count;
    }


    internal bool Contains(AssemblyDirectory other)
    {
      if (other.Count > this.Count)
        return false;

      foreach (KeyValuePair<AssemblyName, Guid> item in other)
      {
        Guid myValue;
        if (!this.TryGetValue(item.Key, out myValue))
          return false;

        if (!item.Value.Equals(myValue))
          return false;
      }

      return true;
    }

    /// <summary>
    /// Returns the highest version held under the same name, culture and public key token. Returns
    /// null when there is no match or when the best match is not newer than the argument.
    /// </summary>
    public AssemblyName GetNewerVersion(AssemblyName assemblyName)
    {
      AssemblyName result = null;

      foreach (AssemblyName key in this.Keys)
      {
        if (key.Name != assemblyName.Name)
          continue;
        if (key.CultureName != assemblyName.CultureName)
          continue;
        if (!key.GetPublicKeyToken().SequenceEqual(assemblyName.GetPublicKeyToken()))
          continue;

        if (result == null) 
          result = key;
        else if (key.Version > result.Version) 
          result = key;
      }

      if (result == null)
        return null;
      // Example: with keys Foo 1.0 and Foo 2.0, a query for Foo 1.5 returns Foo 2.0, while a query
      // for Foo 2.0 returns null.
      if (result.Version <= assemblyName.Version)
        return null;

      return result;
    }
  }

}
