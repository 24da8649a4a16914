/*
 * Flags for a delete, combined bitwise; None asks for none of them.
 */
namespace Sydavan.Client {
   using System;


   [Flags]
   public enum DeleteOptions {
      None = 0,
      AllowMissingObject = 0x1,
      ForceDelete = 0x2,
      SpecifyVersion = 0x4
   }
}
