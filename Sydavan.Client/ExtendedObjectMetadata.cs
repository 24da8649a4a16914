/*
 * Holds a read-only snapshot of a stored object's metadata: the settings copied from the
 * CreateInfo it was created with, its index values, parent keys, times, size, and read and update
 * counts. Only this assembly builds one, through the internal constructor, and every property has
 * a private setter, so callers can read the values but not change them. IndexCollection is the one
 * value that stays settable, through the ObjectMetadata base.
 */
namespace Sydavan.Client {
   using System;
   using System.Collections.Generic;

   /// <summary>
   /// Everything the grid holds about a stored object, as read by ReadMetadata.
   /// </summary>
   [Serializable]
   public class ExtendedObjectMetadata : ObjectMetadata {

      /// <summary>
      /// Copies each creation setting out of createInfo. parents goes into a new list, so later
      /// changes to the source sequence do not show in Parents, and a null sequence throws
      /// ArgumentNullException.
      /// </summary>
      internal ExtendedObjectMetadata(CreateInfo createInfo, IndexCollection indexCollection, IEnumerable<StateServerKey> parents,
         DateTime createTime, DateTime updateTime, Int32 objectSize, UInt32 readCount, UInt32 updateCount) {
         IndexCollection = indexCollection;
         AllowRemoteAccess = createInfo.AllowRemoteAccess;
         IsAbsoluteTimeout = createInfo.IsAbsoluteTimeout;
         IsAbsoluteTimeoutOnRead = createInfo.IsAbsoluteTimeoutOnRead;
         IsReplicationAllowed = createInfo.AllowReplication;
         BackingStoreInterval = createInfo.BackingStoreInterval;
         BackingStoreMode = createInfo.BackingStoreMode;
         TimeoutTimeSpan = createInfo.TimeoutTimeSpan;
         CoherencyInterval = createInfo.CoherencyInterval;
         PreemptionPriority = createInfo.PreemptionPriority;
         DefaultCoherencyPolicy = createInfo.DefaultCoherencyPolicy;
         Parents = new List<StateServerKey>(parents);
         CreateTime = createTime;
         UpdateTime = updateTime;
         ObjectSize = objectSize;
         ReadCount = readCount;
         UpdateCount = updateCount;
      }

#region Properties

      public Boolean AllowRemoteAccess { get; private set; }
      public Boolean IsAbsoluteTimeout { get; private set; }
      public Boolean IsAbsoluteTimeoutOnRead { get; private set; }
      public Boolean IsReplicationAllowed { get; private set; }
      /// <summary>
      /// True for a local copy that stands in for an object of a remote store.
      /// </summary>
      public Boolean IsProxy { get; private set; }
      public TimeSpan BackingStoreInterval { get; private set; }
      public BackingStoreAsyncPolicy BackingStoreMode { get; private set; }
      public TimeSpan TimeoutTimeSpan { get; private set; }
      public TimeSpan CoherencyInterval { get; private set; }
      public ObjectPreemptionPriority PreemptionPriority { get; private set; }
      public GeoServerCoherencyPolicy DefaultCoherencyPolicy { get; private set; }
      public IList<StateServerKey> Parents { get; private set; }
      /// <summary>
      /// CreateTime and UpdateTime are kept as the caller passed them, with no conversion between
      /// local and UTC time.
      /// </summary>
      public DateTime CreateTime { get; private set; }
      public DateTime UpdateTime { get; private set; }
      public Int32 ObjectSize { get; private set; }
      public UInt32 ReadCount { get; private set; }
      public UInt32 UpdateCount { get; private set; }

#endregion

   }
}
