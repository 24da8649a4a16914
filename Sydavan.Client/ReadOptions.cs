namespace Sydavan.Client {
   using System;


   /// <summary>
   /// Flags that shape a read: what is returned, whether the object is locked, and how a missing,
   /// locked or pending object is reported.
   /// </summary>
   [Flags]
   public enum ReadOptions {
      None = 0,
      Metadata = 0x1,
      MetadataOnly = 0x2,
      MetadataRead = 0x4,
      DataUpdate = 0x8,
      Lock = 0x10,
      KeepLock = 0x20,
      NoLocking = 0x40,
      IgnoreLocked = 0x80,
      ReturnLocked = 0x100,
      IgnoreNotFound = 0x200,
      AllowCaching = 0x400,
      UseCache = 0x800,
      ForceClientCaching = UseCache,
      GeoServerRemote = 0x2000,
      LeaveStubOnNotFound = 0x4000,
      WaitForReadThrough = 0x8000,
      IncrementalRead = 0x10000,
      NoKeyCheck = 0x20000,
      UnloadImageIfRemoved = 0x40000
   }
}
