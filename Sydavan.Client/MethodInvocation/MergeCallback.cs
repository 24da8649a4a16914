using System;
using System.Collections.Generic;

namespace Sydavan.Client.MethodInvocation
{
  internal class MergeCallback : InvokeCallback
  {
    /// <summary>
    /// Merges the object at ResultKey2 into the object at ResultKey1 by calling a static merge
    /// delegate with target and source.
    /// </summary>
    internal void Merge(MergeInvocationArgs mergeArgs)
    {
      uint appId = mergeArgs.AppId;

      // Call the merge method, which is always static, thus passing in null for evalObj
      Delegate mergeMethod = GetMethod(mergeArgs.CallbackContext, mergeArgs.MergeMethodIndex);

      using (InvokeObjectAccessor target = new InvokeObjectAccessor(mergeArgs.ResultKey1, mergeArgs.InvokeTimeout, GetSerializer(appId), GetDeserializer(appId)))
      using (InvokeObjectAccessor subtarget = new InvokeObjectAccessor(mergeArgs.ResultKey2, mergeArgs.InvokeTimeout, GetSerializer(appId), GetDeserializer(appId)))
      {
        bool sourceExists;
        object source = subtarget.GetExistingObject<object>(true, out sourceExists);
        // This throws if there is no source object at ResultKey2, because there is nothing to
        // merge.
        if (!sourceExists)
          throw new InvalidOperationException(StringResources.ERR_MergeCalledWithNothingToMerge);

        bool createdNew;
        // Note that the targetObj may legitimately be null in this case. For example, List<T>.Merge may target a null List<T>.
        // In this case initializeIfRequired is set to true, so that target will get the appropriate IInitializable.Initialize() method called.
        object targetObj = target.GetOrCreateObject<object>(source, true, false, out createdNew);
        // If the target did not exist, it is created from the source and the merge call is
        // skipped.
        if (createdNew) // never true for a full merge since targetObj starts out non-null
          return;

        object result = mergeMethod.DynamicInvoke(new object[]{targetObj, source});
        target.Update(result, true);
      }

      // we do not release the locks on the subresults here; they will be released by the MethodInvocationCallback/MethodExecutor that initiated this method
      // This means that it is required, that they are passed down by the methodExecutors. (See Steps 1-3 in the ChooseObjects-method)
    }
  }
}
