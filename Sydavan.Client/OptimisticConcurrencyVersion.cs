using System;
using System.Runtime.Serialization;

namespace Sydavan.Client
{
  /// <summary>
  /// Represents the version of a cached object as of the last <see cref="RetrieveOptions.LockingMode"/>".
  /// </summary>
  /// <remarks>
  /// Objects of this type may be checked for equality. The state of the cached object when it was read 
  /// determines the version of the cached object. If two objects contain equal versions, 
  /// then the corresponding cached objects were the same when read. Version information includes information 
  /// about the updates made to the object itself, but does not include information about 
  /// the updates made to child objects or the parent object.
  /// </remarks>
  /// <seealso cref="ReadLockingMode"/>
  /// <seealso cref="RetrieveOptions.LockingMode"/>
  [Serializable]
  public struct OptimisticConcurrencyVersion : ISerializable
  {
    /// <summary>
    /// The struct holds only this Int32, so equality compares just the version number and the
    /// default value carries version 0.
    /// </summary>
    private Int32 _version;

    internal OptimisticConcurrencyVersion( Int32 version )
    {
      _version = version;
    }

    /// <summary>
    /// Used by .NET serialization; the "version" key must match the name written in GetObjectData
    /// or deserialization throws.
    /// </summary>
    private OptimisticConcurrencyVersion( SerializationInfo info, StreamingContext context )
    {
      _version = info.GetInt32( "version" );
    }

    #region ISerializable Members
    /// <summary>
    /// Method to serialize this object in compliance with .NET serialization conventions.
    /// </summary>
    /// <param name="info">Serialization info object to be used to populate
    /// this object's serialization.</param>
    /// <param name="context">Serialization context object to be used to populate
    /// this object's serialization.</param>
    void ISerializable.GetObjectData( SerializationInfo info, StreamingContext context )
    {
      // Stored under the same "version" key the private constructor reads back.
      info.AddValue( "version", _version );
    }
    #endregion

    internal Int32 Version
    {
      get { return _version; }
    }
  }
}
