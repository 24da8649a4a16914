/*
 * Holds an asynchronous read's object, status and lock ticket; ReadResult is fixed at
 * construction, while Object and LockTicket have public setters.
 */
namespace Sydavan.Client {
   using System;

   public class AsyncReadObjectResult {

      internal AsyncReadObjectResult(Object obj, ReadResult readResult, LockTicket lockTicket) {
         Object = obj;
         ReadResult = readResult;
         LockTicket = lockTicket;
      }

      public Object Object { get; set; }
      public ReadResult ReadResult { get; private set; }
      public LockTicket LockTicket { get; set; }
   }
}
