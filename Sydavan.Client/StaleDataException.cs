namespace Sydavan.Client {
   using System;
   using System.Runtime.Serialization;

   /// <summary>
   /// A local copy of a remotely stored object is older than its coherency interval allows.
   /// </summary>
   [Serializable]
   public class StaleDataException : StateServerException {

      internal const Int32 Code = -119;

#region Constructors

      public StaleDataException(String op, String key, Object dataOrMetadata)
         : base(op, Code, key, "The local copy of the object is stale.") {}

      protected StaleDataException(SerializationInfo info, StreamingContext context) : base(info, context) {}

#endregion

   }
}
