/*
 * Orders assembly names for sorted collections: null comes before any name, and otherwise full
 * names are compared ordinally, ignoring case, so version, culture and key token all count.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Sydavan.Client.MethodInvocation
{
  [Serializable()]
  internal class AssemblyNameComparer : IComparer<AssemblyName>
  {
    public int Compare(AssemblyName x, AssemblyName y)
    {
      if (object.ReferenceEquals(x,y))
        return 0;

      if (x == null)
        return -1;

      if (y == null)
        return 1;

      return StringComparer.OrdinalIgnoreCase.Compare(x.FullName, y.FullName);
    }
  }
}
