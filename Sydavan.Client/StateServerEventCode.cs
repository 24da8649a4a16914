namespace Sydavan.Client {

   /// <summary>
   /// Events the grid raises for objects of an app id registered with
   /// StateServerKey.RegisterForEvents.
   /// </summary>
   public enum StateServerEventCode {
      Expired = 1,
      ObjectExpired = Expired,
      Removed = 2,
      LowMemory = Removed,
      Replaced_Invalid = 3,
      DependencyFailure = Replaced_Invalid,
      Updated_Valid = 4,
      LoadByKey = 5,
      EraseByKey = 6
   }
}
