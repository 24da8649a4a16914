/*
 * The collection type that holds an entity's indexed values, one per slot.
 */
namespace Sydavan.Client.QuerySupport
{
  class PropertySpecCollection : TypedIndexCollection
  {
    public PropertySpecCollection(): base()
    {
    }
  }
}
