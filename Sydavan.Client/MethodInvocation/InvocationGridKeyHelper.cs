using System;
using System.Security.Cryptography;
using System.Text;

namespace Sydavan.Client.MethodInvocation
{
  /// <summary>
  /// Handles key generation for invocation grids
  /// </summary>
  /// <remarks>
  /// The GridId (first 4 bytes of the key) property must not be changed after the key object was created. Doing so could result in unpredictable behavior. You can specify a specific GridId to one of the constructors or use one of the autogenerating methods.
  /// The first 4 bytes of the objId are reserved for the GridId
  /// </remarks>
  internal static class InvocationGridKeyHelper
  {
    private const uint MGTI_APPID_SYSTEM_INVGRID  = 0x30000005;
    private const uint MGTI_APPID_SYSTEM = 0x30000000;

    private const uint MGTI_OBJID_DOTNET_DELEGATES = 0x00000001;
    private const uint MGTI_OBJID_IGOBJ          = 0xbdbd3535;

    private const uint OBJID_LOCK_OBJECT = 0x00000001;
    private const uint INVOCATION_GRID_ASSEMBLY_DEPENDENCY = 0x00000001;
    private const uint MGTI_OBJID_INVGRID = 0xbdbd2424;

    // Keyscheme for .NET ObjectCaches
#pragma warning disable 414
    private static readonly uint[] HASH_HASHKEY = new uint[]{0x00000000,0x00000000,
      0x00000000,0x00000000} ;
#pragma warning restore 414

    /// <summary>
    /// Returns the key of the object that lists the invocation grids.
    /// </summary>
    /// <returns>Internal use only</returns>
    public static StateServerKey GetListIGKey()
    {
      // The 40-byte buffer is all zeros except the first object id component, which is set below.
      byte[] objId = new byte[40];

      SydavanObjKey newResultKey = new SydavanObjKey(objId);

      newResultKey.app_id = MGTI_APPID_SYSTEM;

      newResultKey.obj_id.u32_comp[0] = MGTI_OBJID_INVGRID;

      return new StateServerKey(newResultKey);
    }


    /// <summary>
    /// Creates a new IG key object out of a gridId.
    /// </summary>
    /// <param name="gridId">An integer holding a value between 1 and Int32.Max (exclusive)</param>
    /// <returns>A new key usable for InvocationGrids</returns>
    public static StateServerKey GetKey(int gridId, string gridName)
    {
      // The object id is made of four 32-bit components: the grid id first, then 1, then the IG
      // object marker.
      return GetKey(MGTI_APPID_SYSTEM_INVGRID, "IG: " + gridName, null, (uint)gridId, 1, MGTI_OBJID_IGOBJ);
    }

    public static StateServerKey GetMethodListKey()
    {
      return GetKey(MGTI_APPID_SYSTEM, "MethodList", null, MGTI_OBJID_DOTNET_DELEGATES);
    }

    public static StateServerKey GetLockObjectKey(int gridId)
    {
      return GetKey(MGTI_APPID_SYSTEM_INVGRID, "LockObject[" + gridId + "]", null, (uint)gridId, OBJID_LOCK_OBJECT, OBJID_LOCK_OBJECT);
    }

    public static StateServerKey GetKey(int gridId, Guid mvid, string assemblyName)
    {
      // The MVID bytes go into the extended part of the id, at offset 16, so each assembly version
      // gets its own key.
      return GetKey(MGTI_APPID_SYSTEM_INVGRID, assemblyName, mvid.ToByteArray(), (uint)gridId, INVOCATION_GRID_ASSEMBLY_DEPENDENCY, OBJID_LOCK_OBJECT);
    }

    /// <summary>
    /// Internal use only. Creates a grid key from the given parameters.
    /// </summary>
    /// <param name="appId"></param>
    /// <param name="displayValue"></param>
    /// <param name="extObjId"></param>
    /// <param name="objId"></param>
    /// <returns>Internal use only!</returns>
    private static StateServerKey GetKey(uint appId, string displayValue, byte[] extObjId, params uint[] objId)
    {
      byte[] newObjId;
      if (extObjId == null)
        newObjId = new byte[16];
      else
        newObjId = new byte[32];

      int idx = 0;
      //objId
      for (int i = 0; i < objId.Length; i++)
      {
        byte[] newComp = BitConverter.GetBytes(objId[i]);
        Array.Copy(newComp, 0, newObjId, idx, newComp.Length);
        idx += newComp.Length;
      }
      
      // set idx to a fixed position for the extObjId.
      idx = 16;
      if (extObjId != null)
        Array.Copy(extObjId, 0, newObjId, idx, extObjId.Length);

      // create the new key object
      return new StateServerKey(appId, newObjId, displayValue);
    }

    /// <summary>
    /// Returns the gridId for a given gridName
    /// </summary>
    /// <param name="gridName">The name of the grid we're about to get the ID for</param>
    /// <returns>The gridID that is associated with the specified <paramref name="gridName"/>. If two grids share the same name, they will return the same ID.</returns>
    /// <remarks>
    /// Calculates a Hash value from gridName.
    /// Be care about that the name of a grid must be globally unique!
    /// </remarks>
    public static int GridNameToId(string gridName)
    {
      // Different names can collide, because 256 bits are folded down to 32. Equal names always
      // give the same id.
      int[] h = HashStringToInt(gridName);
      if (h.Length != 4)
        throw new InvalidOperationException("Hashing error. Length = " + h.Length);
      // The hash of the first 16 bytes of the SHA-256 digest is folded pairwise: (h0,h3) and
      // (h2,h1) are hashed, then hashed together.
      return Hash_hash(Hash_hash(h[0], h[3]), Hash_hash(h[2], h[1]));
    }

    /// <summary>
    /// Calculates a hash value from a string.
    /// </summary>
    /// <param name="s">The string</param>
    /// <returns>The hash value</returns>
    private static byte[] HashString(string s)
    {
      using (SHA256 sha256hashstring = SHA256.Create())
      {
        // The string is hashed as UTF-16LE bytes, so ids depend on this exact encoding and must not
        // change or stored keys stop matching.
        return sha256hashstring.ComputeHash(Encoding.Unicode.GetBytes(s));
      }
    }

    /// <summary>
    /// Hash method from ObjectCache 1.0
    /// </summary>
    /// <param name="v1">First key</param>
    /// <param name="v2">Second key</param>
    /// <returns>The hashvalue of the two given keys</returns>
    private static int Hash_hash(int v1, int v2)
    {
      uint a = (uint)v1;
      uint b = (uint)v2;
      uint key0 = HASH_HASHKEY[0];
      uint key1 = HASH_HASHKEY[1];
      uint key2 = HASH_HASHKEY[2];
      uint key3 = HASH_HASHKEY[3];
      uint loop = 8;
      uint sum = 0;
      uint DELTA = 0x9E3779B9;

      // Eight rounds of TEA-style mixing with the golden-ratio delta. Unsigned arithmetic wraps on
      // overflow.
      while(loop-- > 0)
      {
        sum +=  DELTA;
        a += ((b << 4) + key0) ^ (b + sum) ^ ((b >> 5) + key1);
        b += ((a << 4) + key2) ^ (a + sum) ^ ((a >> 5) + key3);
      }

      return (int)(a ^ b);
    }

    private static int[] HashStringToInt(string s)
    {
      byte[] digest = HashString(s);

      if (digest.Length != 32)
        throw new InvalidOperationException("Hashing error. Length = " + digest.Length);

      // Only bytes 0 to 15 of the 32-byte digest are used, read as four integers in platform byte
      // order.
      return new int[4] {BitConverter.ToInt32(digest, 0), 
                           BitConverter.ToInt32(digest, 4),
                           BitConverter.ToInt32(digest, 8),
                           BitConverter.ToInt32(digest, 12)};
    }
  }
}
