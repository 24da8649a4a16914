namespace Sydavan.Client {
   using System;

   /// <summary>
   /// A stored object's version. The default value means "no version check".
   /// </summary>
   [Serializable]
   public struct ObjectVersion {

      private readonly Int32 _version;
      private readonly Boolean _isValid;

      public ObjectVersion(Int32 version) {
         _version = version;
         _isValid = true;
      }

      public Boolean IsValidVersion {
         get { return _isValid; }
      }

      public static explicit operator Int32(ObjectVersion version) {
         return version._version;
      }

      public override String ToString() {
         return _isValid ? _version.ToString() : "none";
      }
   }
}
