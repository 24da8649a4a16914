// Part of the in-process stand-in for the StateServer data grid (see Grid.cs): the store of the
// named maps and of the MapReduce jobs' map output.
namespace Sydavan.StateServer {
   using System;
   using System.Collections.Generic;
   using Sydavan.Client.Concurrent;

   /// <summary>
   /// The partitions of every app id that holds a named map or a MapReduce job's map output, all
   /// of them on this host.
   /// </summary>
   internal static class MapStore {

      private static readonly Dictionary<UInt32, MapPartition[]> _apps = new Dictionary<UInt32, MapPartition[]>();

      internal static MapPartition GetPartition(UInt32 appId, Int32 partition) {
         lock (_apps) {
            MapPartition[] partitions;
            if (!_apps.TryGetValue(appId, out partitions)) {
               partitions = new MapPartition[NamedMapConstants.PART_DEF_MAXPART];
               _apps.Add(appId, partitions);
            }
            return partitions[partition] ?? (partitions[partition] = new MapPartition());
         }
      }

      /// <summary>
      /// Drops every key of the app id.
      /// </summary>
      internal static void Clear(UInt32 appId) {
         lock (_apps) {
            _apps.Remove(appId);
         }
      }
   }
}
