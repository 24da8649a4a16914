/*
 * Reports that a stored object does not exist; the constructors differ in whether they take an
 * operation name, a status other than Code, and a message.
 */
namespace Sydavan.Client {
   using System;
   using System.Runtime.Serialization;

   /// <summary>
   /// The object does not exist in the grid (status -109).
   /// </summary>
   [Serializable]
   public class ObjectNotFoundException : StateServerException {

      internal const Int32 Code = -109;

#region Constructors

      public ObjectNotFoundException(String op, Int32 code, String key) : base(op, code, key) {}

      public ObjectNotFoundException(String op, String key, String message) : base(op, Code, key, message) {}

      /// <summary>
      /// Only the key is known here, so the operation is passed on as null.
      /// </summary>
      public ObjectNotFoundException(String key) : base(null, Code, key) {}

      protected ObjectNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) {}

#endregion

   }
}
