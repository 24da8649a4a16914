// Part of the in-process stand-in for the StateServer data grid (see Grid.cs): one stored object.
namespace Sydavan.StateServer {
   using System;
   using Sydavan.Client;

   /// <summary>
   /// One object as the grid stand-in keeps it: its bytes, version, lock, creation settings,
   /// index values, times and counts. A pending read-through stub has IsStub set and no bytes.
   /// </summary>
   internal sealed class GridObject {

      internal GridObject(StateServerKey key, CreateInfo createInfo, DateTime now, Boolean isStub, Int32 version) {
         Key = key;
         CreateInfo = createInfo;
         Parents = createInfo.Dependencies ?? new StateServerKey[0];
         CreateTime = now;
         UpdateTime = now;
         TimeoutBase = now;
         IsStub = isStub;
         Bytes = new Byte[0];
         Version = version;
         if (createInfo.BackingStoreMode != BackingStoreAsyncPolicy.None && createInfo.BackingStoreInterval > TimeSpan.Zero) {
            NextBackingStoreEvent = now + createInfo.BackingStoreInterval;
         }
      }

      internal readonly StateServerKey Key;
      internal readonly CreateInfo CreateInfo;
      internal readonly StateServerKey[] Parents;
      internal readonly DateTime CreateTime;
      internal readonly Boolean IsStub;
      internal Byte[] Bytes;
      internal Int32 Version;
      internal Int64 LockOwner;
      internal DateTime LockExpiry;
      internal Object PropertyIndexes;
      internal IndexCollection MetadataIndexes;
      internal DateTime UpdateTime;
      /// <summary>
      /// The moment the object's timeout counts from; moved by the accesses its timeout type
      /// counts.
      /// </summary>
      internal DateTime TimeoutBase;
      internal UInt32 ReadCount;
      internal UInt32 UpdateCount;
      internal DateTime NextBackingStoreEvent;

      internal Boolean IsLockedBy(Int64 owner, DateTime now) {
         return LockOwner != 0 && LockOwner == owner && LockExpiry > now;
      }

      internal Boolean IsLockedByOther(Int64 owner, DateTime now) {
         return LockOwner != 0 && LockOwner != owner && LockExpiry > now;
      }

      internal Boolean IsExpired(DateTime now) {
         return !IsStub && CreateInfo.TimeoutTimeSpan > TimeSpan.Zero && now - TimeoutBase >= CreateInfo.TimeoutTimeSpan;
      }

      /// <summary>
      /// A read restarts a relative timeout and one counted from the last read.
      /// </summary>
      internal void TouchOnRead(DateTime now) {
         if (!CreateInfo.IsAbsoluteTimeout) {
            TimeoutBase = now;
         }
      }

      /// <summary>
      /// A write restarts only a relative timeout.
      /// </summary>
      internal void TouchOnWrite(DateTime now) {
         if (!CreateInfo.IsAbsoluteTimeout && !CreateInfo.IsAbsoluteTimeoutOnRead) {
            TimeoutBase = now;
         }
      }

      internal ExtendedObjectMetadata GetMetadata() {
         return new ExtendedObjectMetadata(CreateInfo, MetadataIndexes, Parents, CreateTime, UpdateTime, Bytes.Length, ReadCount, UpdateCount);
      }
   }
}
