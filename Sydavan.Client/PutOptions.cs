namespace Sydavan.Client {
   using System;


   /// <summary>
   /// Flags that shape a put. With neither AllowCreate nor AllowUpdate the put creates or replaces;
   /// AllowCreate or FailIfExists alone only creates, AllowUpdate alone only updates.
   /// </summary>
   [Flags]
   public enum PutOptions {
      None = 0,
      Default = None,
      AllowCreate = 0x1,
      AllowUpdate = 0x2,
      CreateOrUpdate = AllowCreate | AllowUpdate,
      FailIfExists = 0x4,
      Lock = 0x8,
      Unlock = 0x10,
      NoRelease = 0x20,
      ClearLockRefCount = 0x40,
      UseSpecifiedVersion = 0x80
   }
}
