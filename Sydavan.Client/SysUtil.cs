/*
 * Bit test for PutOptions: BitIsClear is true when none of the given bits are set in the value.
 */
namespace Sydavan.Client {
   using System;

   internal static class SysUtil {

      internal static Boolean BitIsClear(PutOptions value, PutOptions bit) {
         return (value & bit) == 0;
      }
   }
}
