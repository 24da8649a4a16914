// Part of the in-process stand-in for the StateServer data grid (see Grid.cs): the native
// library's 40-byte object key.
namespace Sydavan.Client {
   using System;

   /// <summary>
   /// The native form of an object key: the app id, four reserved bytes, then the 32-byte
   /// object id as eight 32-bit components.
   /// </summary>
   internal struct SydavanObjKey {

      internal UInt32 app_id;
      internal ObjectId obj_id;

      internal SydavanObjKey(Byte[] key) {
         app_id = BitConverter.ToUInt32(key, 0);
         obj_id = new ObjectId { u32_comp = new UInt32[8] };
         for (Int32 i = 0; i < 8; i++) {
            obj_id.u32_comp[i] = BitConverter.ToUInt32(key, 8 + 4 * i);
         }
      }

      internal SydavanObjKey(StateServerKey key) {
         app_id = key.AppId;
         obj_id = new ObjectId { u32_comp = new UInt32[8] };
         for (Int32 i = 0; key.ObjectId != null && i < 8; i++) {
            obj_id.u32_comp[i] = BitConverter.ToUInt32(key.ObjectId, 4 * i);
         }
      }

      internal Byte[] GetObjectIdBytes() {
         Byte[] id = new Byte[32];
         for (Int32 i = 0; i < 8; i++) {
            BitConverter.GetBytes(obj_id.u32_comp[i]).CopyTo(id, 4 * i);
         }
         return id;
      }

      public override Int32 GetHashCode() {
         Int32 hash = (Int32)app_id;
         foreach (UInt32 comp in obj_id.u32_comp) {
            hash = hash * 31 + (Int32)comp;
         }
         return hash;
      }

      internal struct ObjectId {
         internal UInt32[] u32_comp;
      }
   }
}
