namespace Sydavan.Client {
   using System;
   using System.Runtime.Serialization;

   /// <summary>
   /// The grid refused the credentials of a login or logout.
   /// </summary>
   [Serializable]
   public class NotAuthorizedException : StateServerException {

      internal const Int32 Code = -120;

#region Constructors

      public NotAuthorizedException(String op, String key) : base(op, Code, key, "Not authorized.") {}

      protected NotAuthorizedException(SerializationInfo info, StreamingContext context) : base(info, context) {}

#endregion

   }
}
