/*
 * Event data for a grid event: the key of the object concerned and the code of the event.
 */
namespace Sydavan.Client {
   using System;

   [Serializable]
   public class StateServerEventArgs : EventArgs {

      public StateServerEventArgs(StateServerKey key, StateServerEventCode eventCode) {
         Key = key;
         EventCode = eventCode;
      }

      public StateServerKey Key { get; private set; }
      public StateServerEventCode EventCode { get; private set; }

      /// <summary>
      /// Read from Key each time, so it always matches Key.AppId.
      /// </summary>
      public UInt32 AppId {
         get { return Key.AppId; }
      }
   }
}
