using System;
using System.Collections.Generic;
using System.Reflection;

namespace Sydavan.Client.MethodInvocation
{
  [Serializable()]
  internal class AssemblyNameEqualityComparer : IEqualityComparer<AssemblyName>
  {
    /// <summary>
    /// Two nulls are equal. The comparison is ordinal and case-sensitive on the full name, unlike
    /// AssemblyNameComparer.
    /// </summary>
    public bool Equals(AssemblyName x, AssemblyName y)
    {
      if (x == null && y == null)
        return true;

      if (x == null || y == null)
        return false;

      return x.FullName.Equals(y.FullName);
    }

    public int GetHashCode(AssemblyName obj)
    {
      if (obj == null)
        throw new ArgumentNullException("obj");

      string fn = obj.FullName;
      // After deserialization FullName can be empty. Rebuilding it keeps hashes consistent with
      // Equals.
      if (fn.Length == 0)
      {
        // This is an awful hack, but it seems to be the only way to force
        // the AssemblyName to re-generate its fullname after deserialization
        obj.OnDeserialization(null);
        fn = obj.FullName;
      }

      return fn.GetHashCode();
    }
  }
}
