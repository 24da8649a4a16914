namespace Sydavan.Client {
   using System;
   using System.Runtime.Serialization;

   /// <summary>
   /// A pending read-through load did not finish within the retry budget.
   /// </summary>
   [Serializable]
   public class ReadThroughTimeoutException : StateServerException {

      internal const Int32 Code = -110;

#region Constructors

      public ReadThroughTimeoutException(String op, String key)
         : base(op, Code, key, "Timed out waiting for a pending read-through load.") {}

      protected ReadThroughTimeoutException(SerializationInfo info, StreamingContext context) : base(info, context) {}

#endregion

   }
}
