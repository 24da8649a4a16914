/*
 * Treats two assemblies as equal when their manifest modules share a module version ID, which
 * identifies one build of a module, and hashes that same ID so both methods agree.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Sydavan.Client.MethodInvocation
{
  [Serializable()]
  internal class AssemblyEqualityComparer : IEqualityComparer<Assembly>
  {
    public bool Equals(Assembly x, Assembly y)
    {
      if (x == null && y == null)
        return true;

      if (x == null || y == null)
        return false;

      return x.ManifestModule.ModuleVersionId == y.ManifestModule.ModuleVersionId;
    }

    public int GetHashCode(Assembly obj)
    {
      return obj.ManifestModule.ModuleVersionId.GetHashCode();
    }
  }
}
