/*
 * Returns the version the grid gave an object after a put.
 */
namespace Sydavan.Client {
   using System;

   public class PutResult {

      internal PutResult(Int32 objectVersion) {
         ObjectVersion = objectVersion;
      }

      public Int32 ObjectVersion { get; private set; }
   }
}
