namespace Sydavan.Client {
   using System;
   using System.Collections;
   using System.Collections.Generic;
   using System.Linq;
   using System.Threading;
   using System.Threading.Tasks;
   using Sydavan.Client.MethodInvocation;
   using Sydavan.Client.QuerySupport;
   using Sydavan.StateServer;

   /// <summary>
   /// The grid's namespace for one app id: the objects of one cache. There is one instance per
   /// app id; a namespace reached by name also knows its name.
   /// </summary>
   public class ApplicationNamespace {

      /// <summary>
      /// Above every app id a name maps to, so no cache name reaches it.
      /// </summary>
      private const UInt32 InvokeOnceAppId = 0x30000001;

      private static readonly Dictionary<UInt32, ApplicationNamespace> _namespaces = new Dictionary<UInt32, ApplicationNamespace>();
      private static readonly ApplicationNamespace _invokeOnceNamespace = GetNamespaceFor(InvokeOnceAppId);

      private readonly UInt32 _appId;
      private String _appName;

#region Constructors

      private ApplicationNamespace(UInt32 appId, String appName) {
         _appId = appId;
         _appName = appName;
      }

#endregion

#region Static Members

      public static ApplicationNamespace GetNamespaceFor(String name, Boolean unused) {
         if (name == null) {
            throw new ArgumentNullException("name");
         }
         ApplicationNamespace ns = GetNamespaceFor(StateServerKey.AppNameToId(name, false));
         lock (_namespaces) {
            if (ns._appName == null) {
               ns._appName = name;
            }
         }
         return ns;
      }

      public static ApplicationNamespace GetNamespaceFor(UInt32 appId) {
         lock (_namespaces) {
            ApplicationNamespace ns;
            if (!_namespaces.TryGetValue(appId, out ns)) {
               ns = new ApplicationNamespace(appId, StateServerKey.GetAppName(appId));
               _namespaces[appId] = ns;
            }
            return ns;
         }
      }

      /// <summary>
      /// The namespace whose invokes run once on every grid host rather than on stored objects.
      /// </summary>
      public static ApplicationNamespace InvokeOnceNamespace {
         get { return _invokeOnceNamespace; }
      }

#endregion

#region Properties

      public UInt32 AppId {
         get { return _appId; }
      }

      /// <summary>
      /// The name the namespace was reached by, or null when it is known only by id.
      /// </summary>
      public String AppName {
         get { return _appName; }
      }

#endregion

#region Keys and Objects

      public StateServerKey CreateKey(String key) {
         if (key == null) {
            throw new ArgumentNullException("key");
         }
         if (key.Length == 0) {
            throw new ArgumentException(StringResources.ERR_ZeroLengthStringKey, "key");
         }
         return StringKeyDataAccessor.GenerateKey(key, _appId);
      }

      public StateServerKey CreateKey(Guid key) {
         return new StateServerKey(_appId, key.ToByteArray(), null);
      }

      /// <summary>
      /// A key for a 16- or 32-byte id.
      /// </summary>
      public StateServerKey CreateKey(Byte[] key) {
         if (key == null) {
            throw new ArgumentNullException("key");
         }
         return new StateServerKey(_appId, key, null);
      }

      /// <summary>
      /// How many objects the filter selects; a null filter counts every object.
      /// </summary>
      public Int64 Count(IFilter filter) {
         return Query(filter).Count;
      }

      /// <summary>
      /// The keys (StateServerKey) of the objects the filter selects; a null filter selects
      /// every object. The filter goes to the grid in its wire form.
      /// </summary>
      public ICollection Query(IFilter filter) {
         if (filter == null) {
            return new QueryResult(Grid.Keys(_appId, null));
         }
         IQueryable queryable = filter as IQueryable;
         if (queryable != null && queryable.Provider is IFilterProvider) {
            filter = ((IFilterProvider)queryable.Provider).GetFilter(queryable.Expression);
         }
         QueryExpression expression = filter as QueryExpression;
         if (expression == null) {
            throw new ArgumentException("The filter is not a query made by this library.", "filter");
         }
         Byte[] hashBytes, expressionBytes;
         QuerySpecCollection querySpec;
         expression.GetWireForm(out hashBytes, out expressionBytes, out querySpec);
         return new QueryResult(Grid.Query(_appId, hashBytes, expressionBytes, querySpec));
      }

      public Task<QueryResult> QueryAsync(IFilter filter, CancellationToken cancellationToken) {
         return Task.FromResult((QueryResult)Query(filter));
      }

      /// <summary>
      /// Deletes every object of the namespace.
      /// </summary>
      public void Clear() {
         Grid.Clear(_appId);
      }

#endregion

#region Method Invocation

      internal MethodInvocationResult InvokeMethod(IFilter filter, UInt32 gridId, InvokeParamHolder paramHolder, Int32 localInitMethodIndex,
         Int32 evalMethodIndex, Int32 mergeMethodIndex, Int32 methodListVersion, TimeSpan timeout) {
         return Invocations.InvokeMethod(this, filter, gridId, paramHolder, localInitMethodIndex, evalMethodIndex, mergeMethodIndex, methodListVersion, timeout, false);
      }

      internal MethodInvocationResult InvokeMethod(IFilter filter, UInt32 gridId, InvokeParamHolder paramHolder,
         Int32 evalMethodIndex, Int32 mergeMethodIndex, Int32 methodListVersion, TimeSpan timeout) {
         return Invocations.InvokeMethod(this, filter, gridId, paramHolder, 0, evalMethodIndex, mergeMethodIndex, methodListVersion, timeout, false);
      }

      internal MethodInvocationResult InvokeMethod(StateServerKey key, UInt32 gridId, InvokeParamHolder paramHolder,
         Int32 evalMethodIndex, Int32 methodListVersion, TimeSpan timeout) {
         return Invocations.InvokeMethod(this, key, gridId, paramHolder, evalMethodIndex, methodListVersion, timeout);
      }

      internal MethodInvocationResult InvokePmiFilter(IFilter filter, UInt32 gridId, InvokeParamHolder paramHolder,
         Int32 evalMethodIndex, Int32 mergeMethodIndex, Int32 methodListVersion, TimeSpan timeout) {
         return Invocations.InvokeMethod(this, filter, gridId, paramHolder, 0, evalMethodIndex, mergeMethodIndex, methodListVersion, timeout, true);
      }

      internal MethodInvocationResult InvokeOnce(UInt32 gridId, InvokeParamHolder paramHolder,
         Int32 evalMethodIndex, Int32 mergeMethodIndex, Int32 methodListVersion, TimeSpan timeout) {
         return Invocations.InvokeOnce(this, gridId, paramHolder, evalMethodIndex, mergeMethodIndex, methodListVersion, timeout);
      }

      internal MethodInvocationResult InvokeEvent(StateServerKey key, UInt32 gridId, InvokeParamHolder paramHolder,
         Int32 methodListVersion, TimeSpan timeout) {
         return Invocations.InvokeEvent(this, key, gridId, paramHolder, methodListVersion, timeout);
      }

#endregion

#region Backing Store, Remote Stores and Login

      /// <summary>
      /// With read-through, a read that misses leaves a pending stub for its reader to fill from
      /// the backing store; without a backing store, such reads stay pending.
      /// </summary>
      public void SetBackingStoreMode(Boolean readThrough, Boolean writeThrough, Boolean hasBackingStore) {
         Grid.SetBackingStoreMode(_appId, readThrough, hasBackingStore);
      }

      /// <summary>
      /// The remote stores that objects of this namespace may be read from; null or empty for
      /// none.
      /// </summary>
      public void SetRemoteStoreAccess(RemoteStoreCollection remoteStores) {
         Grid.SetRemoteStoreAccess(_appId, remoteStores);
      }

      public void Login(Byte[] credentials) {
         Grid.Login(_appId, credentials);
      }

      /// <summary>
      /// NotAuthorizedException when the credentials are not those of a login.
      /// </summary>
      public void Logout(Byte[] credentials, LogoutScope scope) {
         if (Grid.Logout(_appId, credentials) != 0) {
            throw new NotAuthorizedException("logout", _appName ?? _appId.ToString());
         }
      }

#endregion

   }
}
