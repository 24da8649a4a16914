/*
 * Used when a type has no indexed entries: it returns no property values, and one shared Instance
 * serves all such types.
 */
using System;

namespace Sydavan.Client.QuerySupport
{
  class NopIndexedPropertiesManager : IndexedPropertiesManager
  {
    private NopIndexedPropertiesManager()
    {
    }

    internal override PropertySpecCollection GetIndexedProperties( Object obj )
    {
      // Nop...
      return null;
    }

    public static NopIndexedPropertiesManager Instance = new NopIndexedPropertiesManager();
  }
}
