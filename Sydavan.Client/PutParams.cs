namespace Sydavan.Client {
   using System;
   using Sydavan.Client.QuerySupport;

   /// <summary>
   /// The inputs of a put. After the put, ObjectVersion holds the version the grid assigned;
   /// with PutOptions.UseSpecifiedVersion it is first the version the stored object must have.
   /// </summary>
   public class PutParams {

      public CreateInfo CreateInfo { get; set; }
      public ObjectMetadata ObjectMetadata { get; set; }
      public PutOptions PutOptions { get; set; }
      /// <summary>
      /// The object's indexed property values, which queries are evaluated against.
      /// </summary>
      internal PropertySpecCollection PropertyCollection { get; set; }
      public Int32 ObjectVersion { get; set; }
   }
}
