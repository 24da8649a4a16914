namespace Sydavan.Client {
   using System;
   using System.Collections.Concurrent;
   using System.Security.Cryptography;
   using System.Text;
   using Sydavan.StateServer;

   /// <summary>
   /// Identifies a stored object: the app id of its namespace and a 16- or 32-byte object id.
   /// TypeIndex picks the accessor type for the key and takes no part in equality. The default
   /// value is the null key.
   /// </summary>
   [Serializable]
   public struct StateServerKey : IEquatable<StateServerKey> {

      /// <summary>
      /// The app id of the default namespace.
      /// </summary>
      public const UInt32 DefaultAppId = 0;

      private const UInt32 MaxAppId = 0x0FFFFFFF;

      private static readonly ConcurrentDictionary<UInt32, String> _appNames = new ConcurrentDictionary<UInt32, String>();

      private readonly UInt32 _appId;
      private readonly Byte[] _objId;
      private readonly String _keyString;
      private Int32 _typeIndex;

#region Constructors

      /// <summary>
      /// A key for a string: the id is the MD5 hash of the text, and the text is kept for
      /// GetKeyString.
      /// </summary>
      internal StateServerKey(String key, Byte[] md5Hash, UInt32 appId) : this(appId, md5Hash, key) {}

      internal StateServerKey(UInt32 appId, Byte[] objId, String displayValue) {
         if (objId == null) {
            throw new ArgumentNullException("objId");
         }
         if (objId.Length != 16 && objId.Length != 32) {
            throw new ArgumentException(StringResources.ERR_InvalidByteArrayKey, "objId");
         }
         _appId = appId;
         // A 16-byte id is the first half of a 32-byte id whose second half is zero, as in the
         // native key, so both forms name one object.
         _objId = new Byte[32];
         objId.CopyTo(_objId, 0);
         _keyString = displayValue;
         _typeIndex = 0;
      }

      internal StateServerKey(Guid id) : this(DefaultAppId, id.ToByteArray(), null) {}

      internal StateServerKey(SydavanObjKey nativeKey) : this(nativeKey.app_id, nativeKey.GetObjectIdBytes(), null) {}

      /// <summary>
      /// A key for one operation on one partition of a named map: the id holds the partition,
      /// the operation code and the chunk flag, in the fields of a Guid.
      /// </summary>
      internal StateServerKey(UInt32 appId, Int32 partition, Int32 opCode, Boolean isChunk)
         : this(appId, new Guid(partition, (Int16)opCode, (Int16)(isChunk ? 1 : 0), new Byte[8]).ToByteArray(), null) {}

      /// <summary>
      /// A key given in the native 40-byte form.
      /// </summary>
      internal StateServerKey(Byte[] rawKeyBytes, Boolean unused) : this(new SydavanObjKey(rawKeyBytes)) {}

#endregion

#region Properties

      public UInt32 AppId {
         get { return _appId; }
      }

      /// <summary>
      /// The accessor type index for this key; 0 when not set.
      /// </summary>
      public Int32 TypeIndex {
         get { return _typeIndex; }
         set { _typeIndex = value; }
      }

      public Boolean IsNullKey {
         get { return _objId == null; }
      }

      /// <summary>
      /// True for the keys of web session state, which a NamedCache does not serve. No key this
      /// library makes is one.
      /// </summary>
      public Boolean IsSessionKey {
         get { return false; }
      }

      internal Byte[] ObjectId {
         get { return _objId; }
      }

      /// <summary>
      /// The key in the native form.
      /// </summary>
      internal SydavanObjKey StorlibKey {
         get { return new SydavanObjKey(this); }
      }

#endregion

#region Public Methods

      /// <summary>
      /// The text a string key was made from, or null for other keys.
      /// </summary>
      public String GetKeyString() {
         return _keyString;
      }

      public Boolean Equals(StateServerKey other) {
         if (_appId != other._appId) {
            return false;
         }
         if (_objId == null || other._objId == null) {
            return _objId == other._objId;
         }
         if (_objId.Length != other._objId.Length) {
            return false;
         }
         for (Int32 i = 0; i < _objId.Length; i++) {
            if (_objId[i] != other._objId[i]) {
               return false;
            }
         }
         return true;
      }

      public override Boolean Equals(Object obj) {
         return obj is StateServerKey && Equals((StateServerKey)obj);
      }

      public override Int32 GetHashCode() {
         Int32 hash = (Int32)_appId;
         if (_objId != null) {
            for (Int32 i = 0; i < _objId.Length; i++) {
               hash = hash * 31 + _objId[i];
            }
         }
         return hash;
      }

      public static Boolean operator ==(StateServerKey a, StateServerKey b) {
         return a.Equals(b);
      }

      public static Boolean operator !=(StateServerKey a, StateServerKey b) {
         return !a.Equals(b);
      }

      /// <summary>
      /// The key's text when it has one, else its id in hex, after its app id.
      /// </summary>
      public override String ToString() {
         if (_objId == null) {
            return "(null key)";
         }
         String id = _keyString ?? BitConverter.ToString(_objId).Replace("-", "");
         return _appId.ToString("X8") + ":" + id;
      }

      /// <summary>
      /// The app id for a namespace name: a stable hash no larger than 0x0FFFFFFF, so different
      /// names may map to one id. The name is remembered for the id.
      /// </summary>
      public static UInt32 AppNameToId(String name, Boolean unused) {
         if (name == null) {
            throw new ArgumentNullException("name");
         }
         Byte[] hash;
         using (MD5 md5 = MD5.Create()) {
            hash = md5.ComputeHash(Encoding.Unicode.GetBytes(name));
         }
         UInt32 id = BitConverter.ToUInt32(hash, 0) & MaxAppId;
         _appNames.TryAdd(id, name);
         return id;
      }

      /// <summary>
      /// Asks the grid to deliver the events of an app id's objects to this process.
      /// </summary>
      public static void RegisterForEvents(UInt32 appId) {
         Grid.RegisterForEvents(appId, DataAccessor.RaiseGridEvent);
      }

      public static void UnregisterForEvents(UInt32 appId) {
         Grid.UnregisterForEvents(appId);
      }

#endregion

#region Internal Methods

      /// <summary>
      /// The name an app id was made from, or null when it was not made from a name.
      /// </summary>
      internal static String GetAppName(UInt32 appId) {
         String name;
         _appNames.TryGetValue(appId, out name);
         return name;
      }

#endregion

   }
}
