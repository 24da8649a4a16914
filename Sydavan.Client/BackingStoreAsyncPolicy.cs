namespace Sydavan.Client {

   /// <summary>
   /// How the grid keeps an object and its backing store in step on its own, every
   /// BackingStoreInterval: RefreshAhead reloads the object from the store, WriteBehind writes it
   /// to the store.
   /// </summary>
   public enum BackingStoreAsyncPolicy {
      None = 0,
      RefreshAhead = 1,
      WriteBehind = 2
   }
}
