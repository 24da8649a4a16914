/*
 * Holds an asynchronous lock's status and ticket, both fixed by the internal constructor.
 */
namespace Sydavan.Client {
   using System;

   public class AsyncLockResult {

      internal AsyncLockResult(StateServerResult lockResult, LockTicket lockTicket) {
         LockResult = lockResult;
         LockTicket = lockTicket;
      }

      public StateServerResult LockResult { get; private set; }
      public LockTicket LockTicket { get; private set; }

      /// <summary>
      /// Shows the status, then the ticket in parentheses.
      /// </summary>
      public override String ToString() {
         return LockResult + " (ticket " + LockTicket + ")";
      }
   }
}
