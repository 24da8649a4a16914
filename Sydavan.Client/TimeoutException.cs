/*
 * Reports a grid timeout with status -118 and never carries a key, so its message has no key
 * suffix.
 */
namespace Sydavan.Client {
   using System;
   using System.Runtime.Serialization;

   /// <summary>
   /// A grid operation did not finish in time.
   /// </summary>
   [Serializable]
   public class TimeoutException : StateServerException {

      internal const Int32 Code = -118;

#region Constructors

      /// <summary>
      /// With no op, the message is just "The operation timed out."
      /// </summary>
      public TimeoutException() : base(null, Code, null, "The operation timed out.") {}

      public TimeoutException(String message) : base(null, Code, null, message) {}

      public TimeoutException(String op, String message) : base(op, Code, null, message) {}

      /// <summary>
      /// Keeps the underlying failure as InnerException.
      /// </summary>
      public TimeoutException(String op, Exception inner) : base(op, Code, null, "The operation timed out.", inner) {}

      protected TimeoutException(SerializationInfo info, StreamingContext context) : base(info, context) {}

#endregion

   }
}
