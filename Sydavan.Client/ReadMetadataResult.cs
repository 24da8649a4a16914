/*
 * Carries the status and extended metadata of a metadata read; the constructor never sets IsStale,
 * so it stays false.
 */
namespace Sydavan.Client {
   using System;

   public class ReadMetadataResult {

      internal ReadMetadataResult(StateServerResult status, ExtendedObjectMetadata metadata) {
         Status = status;
         Metadata = metadata;
      }

      public StateServerResult Status { get; private set; }
      public Boolean IsStale { get; private set; }
      public ExtendedObjectMetadata Metadata { get; private set; }
   }
}
