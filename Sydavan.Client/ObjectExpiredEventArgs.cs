namespace Sydavan.Client {
   using System;

   /// <summary>
   /// An event the grid raised for a stored object: expiry, removal, a failed dependency, or a
   /// timed backing-store event. A listener sets ObjectDisposition to keep (Save) or let go
   /// (Remove) an expiring object.
   /// </summary>
   public class ObjectExpiredEventArgs : StateServerEventArgs {

      private DataAccessor _dataAccessor;

      internal ObjectExpiredEventArgs(StateServerKey key, StateServerEventCode eventCode) : base(key, eventCode) {
         ObjectDisposition = NamedCacheObjDisposition.Remove;
      }

      public NamedCacheObjDisposition ObjectDisposition { get; set; }

      /// <summary>
      /// An accessor bound to the event's key.
      /// </summary>
      public DataAccessor DataAccessor {
         get {
            if (_dataAccessor == null) {
               _dataAccessor = DataAccessor.CreateDataAccessor(Key);
            }
            return _dataAccessor;
         }
      }
   }
}
