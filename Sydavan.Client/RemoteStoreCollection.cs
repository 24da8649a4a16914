/*
 * A serializable, ordered list of remote stores, with the indexing and insert behavior of
 * Collection.
 */
namespace Sydavan.Client {
   using System;
   using System.Collections.ObjectModel;

   [Serializable]
   public class RemoteStoreCollection : Collection<RemoteStore> {}
}
