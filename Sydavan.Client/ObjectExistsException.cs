namespace Sydavan.Client {
   using System;
   using System.Runtime.Serialization;

   /// <summary>
   /// A create found the object already in the grid (status -108).
   /// </summary>
   [Serializable]
   public class ObjectExistsException : StateServerException {

      internal const Int32 Code = -108;

#region Constructors

      public ObjectExistsException(String op, String key) : base(op, Code, key) {}

      protected ObjectExistsException(SerializationInfo info, StreamingContext context) : base(info, context) {}

#endregion

   }
}
