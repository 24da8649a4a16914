using System;

namespace Sydavan.Client.MethodInvocation
{
  /// <summary>
  /// This DataAccessor function like a /dev/null for the null-key (unbound invocation grid)
  /// </summary>
  internal class NullKeyDataAccessor : DataAccessor
  {
    public NullKeyDataAccessor(StateServerKey nullKey) : base(nullKey)
    {
      // Construction is rejected unless the key is the null key, so this accessor only ever stands
      // in for an unbound grid.
      if(!nullKey.IsNullKey)
        throw new ArgumentException("Expected a null StateServerKey", "nullKey");
    }

    /// <summary>
    /// This call returns immediately with an empty result, independent of the read options.
    /// </summary>
    /// <param name="options">Options are ignored with the NullKeyDataAccessor</param>
    /// <returns>Null, and no data.</returns>
    public override ReadResult Read(ReadOptions options)
    {
      // Reads always report NOT_FOUND with no data and zero lengths.
      return new ReadResult(StateServerResult.NOT_FOUND, null, 0, 0, false);
    }
  }
}
