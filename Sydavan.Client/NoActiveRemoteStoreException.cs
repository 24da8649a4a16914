namespace Sydavan.Client {
   using System;
   using System.Runtime.Serialization;

   /// <summary>
   /// Remote store access is configured but no remote store can be reached.
   /// </summary>
   [Serializable]
   public class NoActiveRemoteStoreException : StateServerException {

      internal const Int32 Code = -117;

#region Constructors

      public NoActiveRemoteStoreException(String op, String key, String message) : base(op, Code, key, message) {}

      protected NoActiveRemoteStoreException(SerializationInfo info, StreamingContext context) : base(info, context) {}

#endregion

   }
}
