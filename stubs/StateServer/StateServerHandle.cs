// Part of the in-process stand-in for the StateServer data grid (see Grid.cs): a native session
// handle.
namespace Sydavan.Client {
   using System;
   using Sydavan.StateServer;

   /// <summary>
   /// A session with the grid. Locks taken through it are held by it, and a read's data waits
   /// in it until GetReadData collects it.
   /// </summary>
   internal class StateServerHandle : IDisposable {

      internal readonly Int64 Owner = Grid.NewOwner();
      internal Byte[] PendingData;

      public void Dispose() {
         PendingData = null;
      }
   }
}
