namespace Sydavan.Client {
   using System;

   /// <summary>
   /// Names a lock taken through the asynchronous API. The default ticket holds no lock.
   /// </summary>
   [Serializable]
   public struct LockTicket : IEquatable<LockTicket> {

      private readonly Int64 _id;

      internal LockTicket(Int64 id) {
         _id = id;
      }

      internal Int64 Id {
         get { return _id; }
      }

      public Boolean Equals(LockTicket other) {
         return _id == other._id;
      }

      public override Boolean Equals(Object obj) {
         return obj is LockTicket && Equals((LockTicket)obj);
      }

      public override Int32 GetHashCode() {
         return _id.GetHashCode();
      }

      public override String ToString() {
         return _id.ToString();
      }
   }
}
