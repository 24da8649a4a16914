/*
 * Pairs an asynchronous metadata read's result with its lock ticket; only library code builds one,
 * and neither value changes afterwards.
 */
namespace Sydavan.Client {
   using System;

   public class AsyncReadMetadataResult {

      internal AsyncReadMetadataResult(ReadMetadataResult readMetadataResult, LockTicket lockTicket) {
         ReadMetadataResult = readMetadataResult;
         LockTicket = lockTicket;
      }

      public ReadMetadataResult ReadMetadataResult { get; private set; }
      public LockTicket LockTicket { get; private set; }
   }
}
