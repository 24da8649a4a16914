namespace Sydavan.Client {
   using System;

   /// <summary>
   /// What the grid stores with a new object: its timeout, priority, dependencies, replication,
   /// backing-store and remote-access settings. Built from a CreatePolicy.
   /// </summary>
   [Serializable]
   public class CreateInfo {

      /// <summary>
      /// The largest number of parent keys one object may depend on.
      /// </summary>
      public const Int32 MaxDependencies = 64;

#region Constructors

      public CreateInfo() {
         AllowReplication = true;
         AllowRemoteAccess = true;
      }

      public CreateInfo(Int32 timeoutMinutes, Boolean autoVersion, ObjectPreemptionPriority priority, StateServerKey[] dependencies)
         : this(TimeSpan.FromMinutes(timeoutMinutes), autoVersion, priority, dependencies, false) {}

      public CreateInfo(TimeSpan timeout, Boolean autoVersion, ObjectPreemptionPriority priority, StateServerKey[] dependencies, Boolean allowUpdateOnCall)
         : this() {
         TimeoutTimeSpan = timeout;
         PreemptionPriority = priority;
         Dependencies = dependencies;
      }

#endregion

#region Properties

      /// <summary>
      /// Zero means the object never expires.
      /// </summary>
      public TimeSpan TimeoutTimeSpan { get; set; }
      public Boolean IsAbsoluteTimeout { get; set; }
      public Boolean IsAbsoluteTimeoutOnRead { get; set; }
      public ObjectPreemptionPriority PreemptionPriority { get; set; }
      public StateServerKey[] Dependencies { get; set; }
      public Boolean AllowReplication { get; set; }
      public Boolean AllowRemoteAccess { get; set; }
      public BackingStoreAsyncPolicy BackingStoreMode { get; set; }
      public TimeSpan BackingStoreInterval { get; set; }
      public GeoServerCoherencyPolicy DefaultCoherencyPolicy { get; set; }
      public TimeSpan CoherencyInterval { get; set; }

#endregion

   }
}
