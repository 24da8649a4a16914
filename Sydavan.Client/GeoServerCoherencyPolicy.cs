/*
 * How a remote copy stays current; each pair of names shares one value.
 */
namespace Sydavan.Client {

   public enum GeoServerCoherencyPolicy {
      Polling = 0,
      PollingCoherency = Polling,
      None = 1,
      NoCoherency = None,
      Notify = 2,
      NotifyCoherency = Notify
   }
}
