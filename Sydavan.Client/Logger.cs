namespace Sydavan.Client {
   using System;
   using System.Diagnostics;

   /// <summary>
   /// Writes the library's diagnostics to System.Diagnostics.Trace. The flag asks for the message
   /// to go to the system event log as well, which has no counterpart here.
   /// </summary>
   internal static class Logger {

      internal static void LogInfo(String message, Boolean eventLog = false) {
         Trace.TraceInformation(message);
      }

      internal static void LogWarning(String message) {
         Trace.TraceWarning(message);
      }

      internal static void LogError(String message, Boolean eventLog = false) {
         Trace.TraceError(message);
      }

      internal static void LogVerboseMsg(String message, Boolean eventLog = false) {
         Trace.WriteLine(message);
      }
   }
}
