/*
 * Reports that a stored object is locked by another holder; Code is the status it carries unless a
 * caller passes its own.
 */
namespace Sydavan.Client {
   using System;
   using System.Runtime.Serialization;

   /// <summary>
   /// The object is locked by another holder (status -112).
   /// </summary>
   [Serializable]
   public class ObjectLockedException : StateServerException {

      internal const Int32 Code = -112;

#region Constructors

      /// <summary>
      /// Keeps the caller's code instead of Code, so the exception can carry a related status.
      /// </summary>
      public ObjectLockedException(String op, Int32 code, String key) : base(op, code, key) {}

      public ObjectLockedException(String op, String key, String message) : base(op, Code, key, message) {}

      protected ObjectLockedException(SerializationInfo info, StreamingContext context) : base(info, context) {}

#endregion

   }
}
