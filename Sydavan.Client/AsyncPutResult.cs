namespace Sydavan.Client {
   using System;

   public class AsyncPutResult {

      internal AsyncPutResult(ObjectVersion objectVersion, LockTicket lockTicket) {
         ObjectVersion = objectVersion;
         LockTicket = lockTicket;
      }

      public ObjectVersion ObjectVersion { get; private set; }

      /// <summary>
      /// The ticket of the lock the put left on the object, or default when it left none.
      /// </summary>
      public LockTicket LockTicket { get; private set; }
   }
}
