namespace Sydavan.Client {
   using System;

   /// <summary>
   /// A remote store (another grid) that objects may be read from.
   /// </summary>
   [Serializable]
   public class RemoteStore {

      public RemoteStore(String name) {
         if (name == null) {
            throw new ArgumentNullException("name");
         }
         Name = name;
      }

      public String Name { get; private set; }
   }
}
