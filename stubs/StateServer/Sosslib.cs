// Part of the in-process stand-in for the StateServer data grid (see Grid.cs): the native read
// calls that a method-invocation worker uses.
namespace Sydavan.Client {
   using System;
   using Sydavan.StateServer;

   /// <summary>
   /// The native library's two-step read: ReadObjExtOpt reads an object into the handle and
   /// reports its length, GetReadData copies it out. Flags: 1 lock, 2 ignore another holder's
   /// lock, 16 report a locked object, 32 keep the lock.
   /// </summary>
   internal static class Sosslib {

      private const UInt32 LockFlag = 1;

      /// <summary>
      /// Positive on success (1, or the key length with SOSSLIB_FLAG_KEYLEN), else the grid's
      /// status (-109 not found, -112 locked). A version other than 0 asks for that version;
      /// the outdated flag tells that the grid holds another.
      /// </summary>
      internal static Int32 ReadObjExtOpt(StateServerHandle handle, SydavanObjKeyRef key, Int32 keylen, IntPtr buffer, ref UInt32 length,
         Int32 reserved, ref Int32 version, UInt32 flags, ref UInt32 outflags) {
         Byte[] bytes;
         Int32 storedVersion;
         Boolean notModified, locked, refreshed;
         ExtendedObjectMetadata metadata;
         ReadOptions options = (flags & LockFlag) != 0 ? ReadOptions.Lock : ReadOptions.None;
         Int32 status = Grid.Read(key.Key, options, handle.Owner, 0, out bytes, out storedVersion, out notModified, out metadata, out locked, out refreshed);
         if (status != 0) {
            return status;
         }
         outflags = 0;
         if (version != 0 && version != storedVersion) {
            outflags |= (UInt32)FlagsStateServer.SOSSLIB_FLAG_VERSION_OUTDATED;
         }
         version = storedVersion;
         length = (UInt32)bytes.Length;
         handle.PendingData = bytes;
         return 1;
      }

      /// <summary>
      /// Copies the data of the handle's last read; 1 on success.
      /// </summary>
      internal static Int32 GetReadData(StateServerHandle handle, Byte[] buffer, UInt32 length) {
         Byte[] data = handle.PendingData;
         if (data == null || length < data.Length) {
            return -115;
         }
         Array.Copy(data, buffer, data.Length);
         handle.PendingData = null;
         return 1;
      }

      internal static void FlushReadData(StateServerHandle handle) {
         handle.PendingData = null;
      }
   }
}
