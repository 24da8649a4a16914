namespace Sydavan.Client {
   using System;
   using System.Runtime.Serialization;

   /// <summary>
   /// A worker of an invocation grid is not ready to run invocations yet.
   /// </summary>
   [Serializable]
   public class NotReadyException : StateServerException {

      internal const Int32 Code = -116;

#region Constructors

      public NotReadyException(String op, String message) : base(op, Code, null, message) {}

      protected NotReadyException(SerializationInfo info, StreamingContext context) : base(info, context) {}

#endregion

   }
}
