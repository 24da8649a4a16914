namespace Sydavan.Client {
   using System;
   using System.Collections.Generic;

   /// <summary>
   /// Makes the accessor a key asks for: its TypeIndex names a registered accessor type, and 0
   /// (or an index nothing registered) a plain DataAccessor.
   /// </summary>
   public class DataAccessorFactory {

      public delegate DataAccessor DataAccessorFactoryMethod(StateServerKey key);

      private readonly Dictionary<Int32, DataAccessorFactoryMethod> _methods = new Dictionary<Int32, DataAccessorFactoryMethod>();
      private readonly Dictionary<Type, Int32> _indexes = new Dictionary<Type, Int32>();

      internal DataAccessorFactory() {}

      /// <summary>
      /// Registers the factory method for an accessor type under a reserved index.
      /// </summary>
      public void RegisterReservedAccessor(Type accessorType, DataAccessorFactoryMethod create, Int32 index) {
         if (accessorType == null) {
            throw new ArgumentNullException("accessorType");
         }
         if (create == null) {
            throw new ArgumentNullException("create");
         }
         lock (_methods) {
            _methods[index] = create;
            _indexes[accessorType] = index;
         }
      }

      /// <summary>
      /// The index an accessor type, or the nearest of its base types, is registered under; 0
      /// when none is.
      /// </summary>
      public Int32 GetTypeIndexFor(Type accessorType) {
         lock (_methods) {
            for (Type type = accessorType; type != null; type = type.BaseType) {
               Int32 index;
               if (_indexes.TryGetValue(type, out index)) {
                  return index;
               }
            }
         }
         return 0;
      }

      internal DataAccessor Create(StateServerKey key) {
         DataAccessorFactoryMethod create;
         lock (_methods) {
            _methods.TryGetValue(key.TypeIndex, out create);
         }
         return create == null ? new DataAccessor(key) : create(key);
      }
   }
}
