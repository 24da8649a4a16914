namespace Sydavan.Client {
   using System;
   using Sydavan.Client.QuerySupport;

   /// <summary>
   /// The inputs of an asynchronous put. LockTicket names the lock the caller holds, if any.
   /// </summary>
   public class AsyncPutParams {

      public CreateInfo CreateInfo { get; set; }
      public ObjectMetadata ObjectMetadata { get; set; }
      public PutOptions PutOptions { get; set; }
      /// <summary>
      /// The object's indexed property values, which queries are evaluated against.
      /// </summary>
      internal PropertySpecCollection PropertyCollection { get; set; }
      public ObjectVersion ObjectVersion { get; set; }
      public LockTicket LockTicket { get; set; }
      public Boolean AllowCaching { get; set; }
   }
}
