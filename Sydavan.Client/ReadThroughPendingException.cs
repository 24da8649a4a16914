namespace Sydavan.Client {
   using System;
   using System.Runtime.Serialization;

   /// <summary>
   /// Another reader is loading the object from its backing store (status -110).
   /// </summary>
   [Serializable]
   public class ReadThroughPendingException : StateServerException {

      internal const Int32 Code = -110;

#region Constructors

      public ReadThroughPendingException(String op, String key) : base(op, Code, key) {}

      protected ReadThroughPendingException(SerializationInfo info, StreamingContext context) : base(info, context) {}

#endregion

   }
}
