/*
 * Holds what a read returned: its status, the object's bytes, the object's version and whether the
 * copy is stale.
 */
namespace Sydavan.Client {
   using System;

   /// <summary>
   /// The outcome of a read. An empty result reports FAILURE.
   /// </summary>
   public class ReadResult {

#region Constructors

      public ReadResult() : this(StateServerResult.FAILURE) {}

      /// <summary>
      /// Only Status is set, so Bytes stays null, ObjectVersion 0 and IsStale false.
      /// </summary>
      public ReadResult(StateServerResult status) {
         Status = status;
      }

      public ReadResult(StateServerResult status, Byte[] data, Int32 version, Boolean outdated) {
         Status = status;
         Bytes = data;
         ObjectVersion = version;
         IsStale = outdated;
      }

      /// <summary>
      /// The size argument is dropped; no length is kept apart from the array itself.
      /// </summary>
      public ReadResult(StateServerResult status, Byte[] data, Int32 version, Int32 size, Boolean stale)
         : this(status, data, version, stale) {}

      /// <summary>
      /// An object that is not a byte array leaves Bytes null, because the as cast yields null;
      /// size is dropped here too.
      /// </summary>
      public ReadResult(StateServerResult status, Object obj, Int32 version, Int32 size, Boolean stale)
         : this(status, obj as Byte[], version, stale) {}

#endregion

#region Properties

      public StateServerResult Status { get; private set; }
      public Byte[] Bytes { get; private set; }
      public Int32 ObjectVersion { get; private set; }
      public Boolean IsStale { get; private set; }

#endregion

   }
}
