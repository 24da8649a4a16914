namespace Sydavan.Client {
   using System;
   using System.Threading;

   /// <summary>
   /// Counts the reads a worker makes and the bytes they bring.
   /// </summary>
   internal class PerfCounters {

      private Int64 _reads;
      private Int64 _bytesRead;

      internal void CountRead(Int32 bytes) {
         Interlocked.Increment(ref _reads);
         Interlocked.Add(ref _bytesRead, bytes);
      }
   }
}
