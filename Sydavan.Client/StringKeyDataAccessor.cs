namespace Sydavan.Client {
   using System;
   using System.Text;
   using System.Security.Cryptography;


   /// <summary>
   /// Store keys come from a 16-byte MD5 of the text.
   /// </summary>
   internal class StringKeyDataAccessor : DataAccessor {

#region Constructors

      internal StringKeyDataAccessor(String key, Boolean lockWhenReading) : base(GenerateKey(key), lockWhenReading) {}
      internal StringKeyDataAccessor(String key, UInt32 appId, Boolean lockWhenReading) : base(GenerateKey(key, appId), lockWhenReading) {}

#endregion

#region Private Methods

      /// <summary>
      /// Uses StateServerKey.DefaultAppId, so equal strings under different app ids never share a
      /// key.
      /// </summary>
      private static StateServerKey GenerateKey(String key) {

         // This function converts the input key into a StateServerKey object

         Byte[] hash = HashString(key);  // hash the key
         return new StateServerKey(key, hash, StateServerKey.DefaultAppId);
      }

      internal static StateServerKey GenerateKey(String key, UInt32 appId) {

         // This function converts the input key into a StateServerKey object

         Byte[] hash = HashString(key);  // hash the key
         return new StateServerKey(key, hash, appId);
      }

      private static Byte[] HashString(String key) {

         // Converts any string input into an array of 16 bytes.

         if (key == null) {
            throw new ArgumentNullException("key");
         }

         // UTF-16 little-endian bytes, so the same text always gives the same hash; changing the
         // encoding would move every existing entry to a new key.
         Byte[] bytes = Encoding.Unicode.GetBytes(key);

         using (MD5 md5 = new MD5CryptoServiceProvider()) {
            return md5.ComputeHash(bytes);
         }
      }

#endregion

   }
}
