namespace Sydavan.Client {
   using System;

   /// <summary>
   /// Metadata that a caller can set on a stored object.
   /// </summary>
   [Serializable]
   public class ObjectMetadata {

      public ObjectMetadata() {}

      public IndexCollection IndexCollection { get; set; }
   }
}
