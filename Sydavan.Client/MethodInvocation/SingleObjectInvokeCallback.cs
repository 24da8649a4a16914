/*
 * Runs one delegate against a single target object. It resolves the delegate from the callback
 * context, reads the parameter object, then picks a no-result or a result-producing single-object
 * work queue by the delegate's type. Each queue gets one work item for the first target key. When
 * that item completes, a handler records any failures in the exception list or stores the result,
 * then signals completion with the completed and failed counts.
 */
using System;
using Sydavan.Client.MethodInvocation.WorkQueues;
using System.Linq;

namespace Sydavan.Client.MethodInvocation
{
  internal class SingleObjectInvokeCallback : InvokeCallback
  {
    /// <summary>
    /// This version of methodinvocations are those started by invocationrequests that call an instance method on a given instance.
    /// Example: instanceX.MethodY();
    /// </summary>
    /// <param name="invokeArgs"></param>
    internal void SingleObjectInvoke(MethodInvocationArgs invokeArgs)
    {
      // The index picks the eval delegate registered in the callback context; the serializer and
      // deserializer used below are chosen by application ID.
      Delegate evalMethod = GetMethod(invokeArgs.CallbackContext, invokeArgs.EvalMethodIndex);
      uint appId = invokeArgs.AppId;
      object param;

      using (InvokeParamObjectAccessor accessor = new InvokeParamObjectAccessor(invokeArgs.ParamHolder, false,
        invokeArgs.InvokeTimeout, GetSerializer(appId), GetDeserializer(appId)))
      {
        // The parameter is read once, before the accessor is disposed, and then passed to
        // whichever queue is built.
        param = accessor.ReadObject(true);
      }

      string evalMethodType = evalMethod.GetType().Name;
      // Generic delegate types carry an arity suffix: Action<T> is named "Action`1" and Func<T,
      // TResult> is named "Func`2". The prefix therefore shows whether a return value exists, and
      // any other delegate type is rejected.
      if (evalMethodType.StartsWith("Action`"))
        InvokeNoReturn(invokeArgs, evalMethod, param);
      else if (evalMethodType.StartsWith("Func`"))
        InvokeWithReturn(invokeArgs, evalMethod, param);
      else
        throw new NotSupportedException("EvalMethod delegates of type " + evalMethodType + " are not supported");
    }

    // requires asymetrical serialization: unmarshalling happens on the grid, while marshalling happens in the .net end
    private void InvokeNoReturn(MethodInvocationArgs invokeArgs, Delegate evalMethod, object param)
    {
      SingleObjectNoResultWorkQueue wq = BindingHelper.GetSingleObjectNoResultQueueFor(invokeArgs.CallbackContext, param, evalMethod, invokeArgs);

      // Register the delegate for when workitems complete and start workqueue.
      wq.WorkCompleted += WorkCompletedNoReturn;
      // There is only one work item, for the first target key, so this queue covers exactly one
      // object.
      WorkItem[] workItems = { wq.CreateWorkItem(invokeArgs.FirstTargetKey, null) };
      wq.Start(workItems, invokeArgs.InvokeTimeout, 1, 1);
    }

    // requires asymetrical serialization: unmarshalling happens on the grid, while marshalling happens in the .net end
    private void InvokeWithReturn(MethodInvocationArgs invokeArgs, Delegate evalMethod, object param)
    {
      SingleObjectWithResultWorkQueue wq = BindingHelper.GetSingleObjectWithResultQueueFor(invokeArgs.CallbackContext, param, evalMethod, invokeArgs);

      // Register the delegate for when workitems complete and start workqueue.
      wq.WorkCompleted += WorkCompletedWithReturn;
      WorkItem[] workItems = { wq.CreateWorkItem(invokeArgs.FirstTargetKey, null) };
      wq.Start(workItems, invokeArgs.InvokeTimeout, 1, 1);
    }

    private void WorkCompletedNoReturn(WorkQueue wq)
    {
      SingleObjectNoResultWorkQueue queue = (SingleObjectNoResultWorkQueue)wq;
      MethodInvocationArgs invokeArgs = (MethodInvocationArgs)queue.CallbackState;

      // Both counts are taken before the exception list update, which can change jobsFailed
      // through its ref parameter.
      uint jobsCompleted = (uint)queue.CompletedCount;
      uint jobsFailed = (uint)(queue.FailedWorkItems == null ? 0 : queue.FailedWorkItems.Count);
      try
      {
        if (queue.FailedWorkItems != null)
        {
          UpdateExceptionList(invokeArgs.ExceptionListKey, invokeArgs.InvokeTimeout, queue.FailedWorkItems.Select(wi => wi.Exception), invokeArgs.AppId, ref jobsFailed);
        }
      }
      finally
      {
        // Placed in finally so the waiting side is always signalled, even when writing the
        // exception list throws.
        MethodInvocationCallbackHelper.SignalCallbackComplete(invokeArgs, jobsCompleted, jobsFailed);
      }
    }

    private static void WorkCompletedWithReturn(WorkQueue wq)
    {
      SingleObjectWithResultWorkQueue queue = (SingleObjectWithResultWorkQueue)wq;
      MethodInvocationArgs invokeArgs = (MethodInvocationArgs)queue.CallbackState;

      uint jobsCompleted = (uint)queue.CompletedCount;
      uint jobsFailed = (uint)(queue.FailedWorkItems == null ? 0 : queue.FailedWorkItems.Count);
      try
      {
        if (queue.FailedWorkItems != null)
        {
          UpdateExceptionList(invokeArgs.ExceptionListKey, invokeArgs.InvokeTimeout, queue.FailedWorkItems.Select(wi => wi.Exception), invokeArgs.AppId, ref jobsFailed);
        }
        else
        {
          // A result is fetched and stored only when no work item failed; on failure nothing is
          // written under the result key.
          object result = queue.GetResult();

          uint appId = invokeArgs.AppId;
          using(InvokeObjectAccessor accessor = new InvokeObjectAccessor(invokeArgs.ResultObjectKey, invokeArgs.InvokeTimeout, GetSerializer(appId), GetDeserializer(appId)))
            accessor.Create(result);
        }
      }
      finally
      {
        MethodInvocationCallbackHelper.SignalCallbackComplete(invokeArgs, jobsCompleted, jobsFailed);
      }
    }
  }

}
