// Part of the in-process stand-in for the StateServer data grid (see Grid.cs): the grid's side of a
// method invocation, with this process as the grid's one host and its worker.
namespace Sydavan.StateServer {
   using System;
   using System.Collections.Generic;
   using System.IO;
   using System.Linq;
   using Sydavan.Client;
   using Sydavan.Client.MethodInvocation;

   /// <summary>
   /// Runs an invocation on this process's worker: makes the parameter readable at its key,
   /// allocates the result and exception-list keys and a fresh callback context, raises the
   /// callbacks of MethodInvocationCallbackHelper (the first batch of target keys, then one
   /// more-keys callback per further batch, and InvokeMerge to merge the host's result), and
   /// waits for the worker's SignalCallbackComplete or the timeout. The target keys come with
   /// the versions they were selected at. A grid id other than 0 must name a loaded invocation
   /// grid, else the grid has no worker and NotReadyException says so.
   /// </summary>
   internal static class Invocations {

      /// <summary>
      /// How many target keys one callback carries.
      /// </summary>
      internal const Int32 KeysPerBatch = 8;

      /// <summary>
      /// Above every app id a name maps to; results and exception lists live here, apart from any
      /// cache's objects.
      /// </summary>
      private const UInt32 ResultAppId = 0x30000003;

      private enum Callback {
         InvokeMethod,
         SingleObjectInvoke,
         EventPosted
      }

#region Invocations

      /// <summary>
      /// Eval (and merge when mergeMethodIndex is not 0) over the objects a filter selects; a
      /// null filter selects all. With isPmiFilter the eval is a predicate and the merged result
      /// is the matching keys.
      /// </summary>
      internal static MethodInvocationResult InvokeMethod(ApplicationNamespace ns, IFilter filter, UInt32 gridId, InvokeParamHolder paramHolder,
         Int32 localInitMethodIndex, Int32 evalMethodIndex, Int32 mergeMethodIndex, Int32 methodListVersion, TimeSpan timeout, Boolean isPmiFilter) {
         CheckGrid(gridId);
         List<StateServerKey> keys = ns.Query(filter).Cast<StateServerKey>().ToList();
         MethodInvocationArgs args = NewArgs(ns.AppId, keys, localInitMethodIndex, evalMethodIndex, mergeMethodIndex, methodListVersion, timeout);
         args.IsPmiFilterOp = isPmiFilter;
         return Run(paramHolder, args, keys, keys.Select(Version).ToList(), Callback.InvokeMethod);
      }

      internal static MethodInvocationResult InvokeMethod(ApplicationNamespace ns, StateServerKey key, UInt32 gridId, InvokeParamHolder paramHolder,
         Int32 evalMethodIndex, Int32 methodListVersion, TimeSpan timeout) {
         CheckGrid(gridId);
         List<StateServerKey> keys = new List<StateServerKey> { key };
         MethodInvocationArgs args = NewArgs(ns.AppId, keys, 0, evalMethodIndex, 0, methodListVersion, timeout);
         return Run(paramHolder, args, keys, null, Callback.SingleObjectInvoke);
      }

      /// <summary>
      /// Runs the eval once per host, on the null key, and merges the hosts' results. A host gets
      /// the parameter as bytes, so a parameter held as the object itself reaches the worker as a
      /// copy deserialized from them.
      /// </summary>
      internal static MethodInvocationResult InvokeOnce(ApplicationNamespace ns, UInt32 gridId, InvokeParamHolder paramHolder,
         Int32 evalMethodIndex, Int32 mergeMethodIndex, Int32 methodListVersion, TimeSpan timeout) {
         CheckGrid(gridId);
         if (paramHolder.ParamLocation == InvokeParamLocation.Object && paramHolder.Value != null) {
            paramHolder = new InvokeParamHolder(Copy(paramHolder.Value), null);
         }
         List<StateServerKey> keys = new List<StateServerKey> { default(StateServerKey) };
         MethodInvocationArgs args = NewArgs(ns.AppId, keys, 0, evalMethodIndex, mergeMethodIndex, methodListVersion, timeout);
         return Run(paramHolder, args, keys, null, Callback.InvokeMethod);
      }

      /// <summary>
      /// Delivers a posted event about key to the worker's event handler.
      /// </summary>
      internal static MethodInvocationResult InvokeEvent(ApplicationNamespace ns, StateServerKey key, UInt32 gridId, InvokeParamHolder paramHolder,
         Int32 methodListVersion, TimeSpan timeout) {
         CheckGrid(gridId);
         List<StateServerKey> keys = new List<StateServerKey> { key };
         MethodInvocationArgs args = NewArgs(ns.AppId, keys, 0, 0, 0, methodListVersion, timeout);
         return Run(paramHolder, args, keys, null, Callback.EventPosted);
      }

#endregion

#region Private Methods

      private static void CheckGrid(UInt32 gridId) {
         if (gridId != 0 && Version(InvocationGridKeyHelper.GetKey((Int32)gridId, null)) == 0) {
            throw new NotReadyException("invoke", "Invocation grid " + gridId + " is not loaded, so it has no worker.");
         }
      }

      private static Object Copy(Object value) {
         MemoryStream stream = new MemoryStream();
         DataAccessor.SerializeWithDefaultSerializer(stream, value);
         stream.Position = 0;
         return DataAccessor.DeserializeWithDefaultSerializer(stream);
      }

      private static StateServerKey NewResultKey() {
         return new StateServerKey(ResultAppId, Guid.NewGuid().ToByteArray(), null);
      }

      private static MethodInvocationArgs NewArgs(UInt32 appId, List<StateServerKey> keys, Int32 localInitMethodIndex, Int32 evalMethodIndex,
         Int32 mergeMethodIndex, Int32 methodListVersion, TimeSpan timeout) {
         return new MethodInvocationArgs {
            AppId = appId,
            CallbackContext = MethodInvocationCallbackHelper.NewCallbackContext(),
            ResultObjectKey = NewResultKey(),
            ExceptionListKey = NewResultKey(),
            InvokeTimeout = timeout,
            LocalInitMethodIndex = localInitMethodIndex,
            EvalMethodIndex = evalMethodIndex,
            MergeMethodIndex = mergeMethodIndex,
            MethodListVersion = methodListVersion,
            KeyCount = keys.Count,
            FirstTargetKey = keys.Count == 0 ? default(StateServerKey) : keys[0]
         };
      }

      /// <summary>
      /// The version of the object at key as the grid selects it now, with its bytes unless the
      /// options ask for metadata only; 0 when there is none.
      /// </summary>
      private static Int32 Read(StateServerKey key, ReadOptions options, out Byte[] bytes) {
         Int32 version;
         Boolean notModified, locked, refreshed;
         ExtendedObjectMetadata metadata;
         return Grid.Read(key, options, 0, 0, out bytes, out version, out notModified, out metadata, out locked, out refreshed) == 0 ? version : 0;
      }

      private static Int32 Version(StateServerKey key) {
         Byte[] bytes;
         return Read(key, ReadOptions.MetadataOnly, out bytes);
      }

      /// <summary>
      /// With a merge method, the host's worker stores its result under a key of its own, and
      /// the grid then merges each host's result into the invocation's result with InvokeMerge.
      /// </summary>
      private static MethodInvocationResult Run(InvokeParamHolder paramHolder, MethodInvocationArgs invokeArgs, List<StateServerKey> keys,
         List<Int32> versions, Callback callback) {
         StateServerKey resultKey = invokeArgs.ResultObjectKey;
         if (callback == Callback.InvokeMethod && invokeArgs.MergeMethodIndex != 0) {
            invokeArgs.ResultObjectKey = NewResultKey();
         }
         invokeArgs.ParamHolder = paramHolder;
         Boolean paramStored = StoreParam(paramHolder);
         try {
            Raise(invokeArgs, keys, versions, callback);
            UInt32 completed, failed;
            if (!Wait(invokeArgs, out completed, out failed)) {
               failed = Math.Max(1, Math.Max(failed, (UInt32)invokeArgs.KeyCount - completed));
            } else if (failed == 0 && resultKey != invokeArgs.ResultObjectKey) {
               failed = MergeHostResult(invokeArgs, resultKey);
            }
            return new MethodInvocationResult(completed, failed, resultKey, invokeArgs.ExceptionListKey,
               callback == Callback.SingleObjectInvoke ? ReadResult(resultKey) : null);
         } finally {
            if (resultKey != invokeArgs.ResultObjectKey) {
               Grid.Delete(invokeArgs.ResultObjectKey, DeleteOptions.ForceDelete, 0, 0);
            }
            if (paramStored) {
               Grid.Delete(paramHolder.Key, DeleteOptions.ForceDelete, 0, 0);
            }
         }
      }

      /// <summary>
      /// Merges the host's result into the invocation's result; the number of failures.
      /// </summary>
      private static UInt32 MergeHostResult(MethodInvocationArgs invokeArgs, StateServerKey resultKey) {
         MergeInvocationArgs args = new MergeInvocationArgs {
            AppId = invokeArgs.AppId,
            CallbackContext = MethodInvocationCallbackHelper.NewCallbackContext(),
            ExceptionListKey = invokeArgs.ExceptionListKey,
            InvokeTimeout = invokeArgs.InvokeTimeout,
            MergeMethodIndex = invokeArgs.MergeMethodIndex,
            ResultKey1 = resultKey,
            ResultKey2 = invokeArgs.ResultObjectKey
         };
         MethodInvocationCallbackHelper.RaiseInvokeMerge(args);
         UInt32 completed, failed;
         return Wait(args, out completed, out failed) ? failed : 1;
      }

      /// <summary>
      /// Waits for the worker's report on a callback context. On timeout a TimeoutException goes
      /// into the exception list and the answer is false.
      /// </summary>
      private static Boolean Wait(InvocationArgs args, out UInt32 completed, out UInt32 failed) {
         if (MethodInvocationCallbackHelper.WaitForCompletion(args.CallbackContext, args.InvokeTimeout, out completed, out failed)) {
            return true;
         }
         AddToExceptionList(args, new Sydavan.Client.TimeoutException("invoke", "The invocation did not complete within " + args.InvokeTimeout + "."));
         return false;
      }

      /// <summary>
      /// The first batch goes with the invocation's callback; each further batch of an
      /// InvokeMethod goes with InvokeMethodMoreKeys under the same callback context.
      /// </summary>
      private static void Raise(MethodInvocationArgs invokeArgs, List<StateServerKey> keys, List<Int32> versions, Callback callback) {
         for (Int32 start = 0; start == 0 || start < keys.Count; start += KeysPerBatch) {
            Int32 count = Math.Min(KeysPerBatch, keys.Count - start);
            MethodInvocationArgs args = invokeArgs.ForBatch(keys.GetRange(start, count), versions == null ? null : versions.GetRange(start, count));
            if (start != 0) {
               MethodInvocationCallbackHelper.RaiseInvokeMethodMoreKeys(args);
            } else if (callback == Callback.InvokeMethod) {
               MethodInvocationCallbackHelper.RaiseInvokeMethod(args);
            } else if (callback == Callback.SingleObjectInvoke) {
               MethodInvocationCallbackHelper.RaiseSingleObjectInvoke(args);
            } else {
               MethodInvocationCallbackHelper.RaiseEventPosted(args);
            }
         }
      }

      /// <summary>
      /// A parameter held as serialized bytes must be readable at its key while the invocation
      /// runs; true when it was stored here, to be deleted afterwards.
      /// </summary>
      private static Boolean StoreParam(InvokeParamHolder paramHolder) {
         if (paramHolder.ParamLocation != InvokeParamLocation.RawBytes) {
            return false;
         }
         Int32 version;
         Boolean locked;
         return Grid.Put(paramHolder.Key, paramHolder.SerializedBytes, PutOptions.AllowCreate, new CreateInfo(), null, null, 0, 0, out version, out locked) == 0;
      }

      private static void AddToExceptionList(InvocationArgs args, Exception exception) {
         using (InvokeObjectAccessor accessor = new InvokeObjectAccessor(args.ExceptionListKey, args.InvokeTimeout, null, null)) {
            ExceptionList exceptions = accessor.GetOrCreateObject<ExceptionList>(true);
            exceptions.Add(exception);
            accessor.Update(exceptions, true);
         }
      }

      /// <summary>
      /// The bytes a single-object invoke stored as its result, or null when it stored none.
      /// </summary>
      private static Stream ReadResult(StateServerKey key) {
         Byte[] bytes;
         return Read(key, ReadOptions.None, out bytes) == 0 ? null : new MemoryStream(bytes, false);
      }

#endregion

   }
}
