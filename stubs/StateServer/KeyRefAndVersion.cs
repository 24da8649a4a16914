// Part of the in-process stand-in for the StateServer data grid (see Grid.cs): a target key with
// the version the grid selected it at.
namespace Sydavan.Client {
   using System;

   internal struct KeyRefAndVersion {

      private readonly SydavanObjKeyRef _key;
      private readonly Int32 _version;

      internal KeyRefAndVersion(SydavanObjKeyRef key) : this(key, 0) {}

      internal KeyRefAndVersion(SydavanObjKeyRef key, Int32 version) {
         _key = key;
         _version = version;
      }

      /// <summary>
      /// The native key to read with.
      /// </summary>
      internal SydavanObjKeyRef Key {
         get { return _key; }
      }

      internal StateServerKey SskFromKeyRef {
         get { return _key.Key; }
      }

      /// <summary>
      /// False when no version came with the key.
      /// </summary>
      internal Boolean IsValidVersion {
         get { return _version != 0; }
      }

      internal Int32 Version {
         get { return _version; }
      }
   }
}
