/*
 * How an object ranks for preemption; Default is the same value as Normal.
 */
namespace Sydavan.Client {

   public enum ObjectPreemptionPriority {
      Normal = 0,
      Default = Normal,
      NotPreemptable = 1
   }
}
