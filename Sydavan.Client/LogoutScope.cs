/*
 * Whether a logout applies to this process only or to all processes.
 */
namespace Sydavan.Client {

   public enum LogoutScope {
      Process = 0,
      AllProcesses = 1
   }
}
