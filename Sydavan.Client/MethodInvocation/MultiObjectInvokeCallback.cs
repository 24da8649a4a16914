/*
 * Runs multi-key method invocations through dataflow pipelines, either evaluating only or
 * evaluating and then merging the per-key results. An initial call resolves the delegates and
 * serializers, reads the evaluation parameter once, starts a pipeline and registers it in a map
 * keyed by callback context. Later key batches for the same context find that pipeline through the
 * map, waiting under the map's monitor if they arrive before it is registered. When a pipeline
 * finishes, its handler removes the map entry, records failures or stores the merged result, and
 * always signals completion with completed and failed key counts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Threading;

using Sydavan.Client.MethodInvocation.Dataflow;

namespace Sydavan.Client.MethodInvocation
{
    /// <summary>
    /// Bundle handed to PipelineFactory; the evaluate-only path leaves MergeMethod and
    /// LocalInitMethod null.
    /// </summary>
    internal class PipelineInvocationArgs
    {
        public MethodInvocationArgs MethodInvocationArgs;
        public object EvalParam;
        public Delegate EvalMethod;
        public Delegate MergeMethod;
        public Delegate LocalInitMethod;
        public Serializer Serializer;
        public Deserializer Deserializer;
    }

    internal class MultiObjectInvokeCallback : InvokeCallback
    {
        /// <summary>
        /// A TimeSpan of -1 ms, which Monitor.Wait treats as waiting with no timeout.
        /// </summary>
        private static readonly TimeSpan InfiniteTimeSpan = new TimeSpan(0, 0, 0, 0, Timeout.Infinite);

        /// <summary>
        /// A null value is a placeholder meaning a batch arrived before its pipeline was
        /// registered. The dictionary is locked for every access and is also the Monitor object
        /// that waiters wait on.
        /// </summary>
        private Dictionary<uint, InvokePipeline> _contextToPipelineMap = new Dictionary<uint, InvokePipeline>();

        internal void InvokeWithMerge(MethodInvocationArgs invokeArgs)
        {
            var appId = invokeArgs.AppId;

            // A LocalInitMethodIndex of 0 means no local-init method. Missing app serializers fall
            // back to the DataAccessor defaults.
            var pipelineArgs = new PipelineInvocationArgs()
            {
                MethodInvocationArgs = invokeArgs,
                EvalMethod = GetMethod(invokeArgs.CallbackContext, invokeArgs.EvalMethodIndex),
                MergeMethod = GetMethod(invokeArgs.CallbackContext, invokeArgs.MergeMethodIndex),
                LocalInitMethod = invokeArgs.LocalInitMethodIndex == 0 ? null : GetMethod(invokeArgs.CallbackContext, invokeArgs.LocalInitMethodIndex),
                Serializer = GetSerializer(appId) ?? DataAccessor.SerializeWithDefaultSerializer,
                Deserializer = GetDeserializer(appId) ?? DataAccessor.DeserializeWithDefaultSerializer
            };

            // The parameter is read once and the accessor is disposed before the pipeline starts,
            // so every key is evaluated with the same EvalParam object.
            using (InvokeParamObjectAccessor objAccessor = new InvokeParamObjectAccessor(invokeArgs.ParamHolder, false, invokeArgs.InvokeTimeout, pipelineArgs.Serializer, pipelineArgs.Deserializer))
            {
                pipelineArgs.EvalParam = objAccessor.ReadObject(true);
            }

            EvalAndMergePipeline pipeline = PipelineFactory.CreateEvalAndMergePipeline(pipelineArgs, invokeArgs);
            pipeline.WorkCompleted += InvokeWithMergeWorkCompleted;
            pipeline.Enqueue(invokeArgs);

            // If InvokeWithMoreKeys already left a placeholder for this context, registering the
            // pipeline wakes its waiters.
            UpdateQueueMap(invokeArgs, pipeline);
        }

        private void InvokeWithMergeWorkCompleted(Pipeline pl, object callbackState)
        {
            EvalAndMergePipeline pipeline = (EvalAndMergePipeline)pl;
            MethodInvocationArgs invokeArgs = (MethodInvocationArgs)callbackState;
            uint appId = invokeArgs.AppId;

            lock (_contextToPipelineMap)
            {
                _contextToPipelineMap.Remove(invokeArgs.CallbackContext);
            }

            uint numCompletedKeys = pipeline.CompletedCount;
            IReadOnlyList<Exception> failures = pipeline.Failures;
            // With no failure list, every key that did not complete counts as failed: KeyCount 10
            // and 7 completed gives 3.
            uint numFailedKeys = (uint)(failures == null ? (invokeArgs.KeyCount - numCompletedKeys) : failures.Count);

            try
            {
                if (pipeline.IsCanceled)
                {
                    Log("({0}): request canceled: {1}", invokeArgs.CallbackContext, pipeline.CancelReason);
                    // A throwaway counter, so the cancel path keeps the failed-key count computed
                    // above.
                    uint dummy = 0;
                    UpdateExceptionList(invokeArgs.ExceptionListKey, invokeArgs.InvokeTimeout, new Exception[] { pipeline.CancelReason }, invokeArgs.AppId, ref dummy);
                }
                else if (failures != null && failures.Count > 0)
                {
                    Log("({0}): request failed: {1}", invokeArgs.CallbackContext, failures[0]);
                    UpdateExceptionList(invokeArgs.ExceptionListKey, invokeArgs.InvokeTimeout, failures, appId, ref numFailedKeys);
                }
                else
                {
                    object result = pipeline.GetResult();
                    using (InvokeObjectAccessor resultAccessor = new InvokeObjectAccessor(invokeArgs.ResultObjectKey, invokeArgs.InvokeTimeout, GetSerializer(appId), GetDeserializer(appId)))
                    {
                        bool newObject;
                        // When no result object exists yet, this result is stored as is. Otherwise
                        // the stored result is merged with this one, stored value first, and
                        // written back.
                        object mergedResult = resultAccessor.GetOrCreateObject<object>(result, true, false, out newObject);
                        if (!newObject)
                        {
                            Delegate merge = GetMethod(invokeArgs.CallbackContext, invokeArgs.MergeMethodIndex);
                            mergedResult = merge.DynamicInvoke(new object[] { mergedResult, result });
                            resultAccessor.Update(mergedResult, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Exception[] actualExceptions;
                // Matches the exact type only. An AggregateException is flattened so each nested
                // inner exception is recorded separately.
                if (ex.GetType() == typeof(AggregateException))
                {
                    actualExceptions = ((AggregateException)ex).Flatten().InnerExceptions.ToArray();
                }
                else
                {
                    Exception innermost = ex;
                    // DynamicInvoke wraps exceptions thrown by the merge delegate in
                    // TargetInvocationException; unwrap them to report the real cause.
                    while (innermost.GetType() == typeof(System.Reflection.TargetInvocationException) && innermost.InnerException != null)
                    {
                        innermost = innermost.InnerException;
                    }
                    actualExceptions = new Exception[] { innermost };
                }
                Log("({0}): failed while updating result: {1}", invokeArgs.CallbackContext, actualExceptions[0]);
                // The failed result update counts as one more failed key.
                numFailedKeys++;
                UpdateExceptionList(invokeArgs.ExceptionListKey, invokeArgs.InvokeTimeout, actualExceptions, appId, ref numFailedKeys);
            }
            finally
            {
                // In finally, so the pipeline is disposed and completion is signalled on every
                // path, including a failed exception-list update.
                pipeline.Dispose();
                MethodInvocationCallbackHelper.SignalCallbackComplete(invokeArgs, numCompletedKeys, numFailedKeys);
            }
        }

        internal void InvokeWithoutMerge(MethodInvocationArgs invokeArgs)
        {
            var appId = invokeArgs.AppId;

            var pipelineArgs = new PipelineInvocationArgs()
            {
                MethodInvocationArgs = invokeArgs,
                EvalMethod = GetMethod(invokeArgs.CallbackContext, invokeArgs.EvalMethodIndex),
                MergeMethod = null,
                LocalInitMethod = null,
                Serializer = GetSerializer(appId) ?? DataAccessor.SerializeWithDefaultSerializer,
                Deserializer = GetDeserializer(appId) ?? DataAccessor.DeserializeWithDefaultSerializer
            };

            using (InvokeParamObjectAccessor objAccessor = new InvokeParamObjectAccessor(invokeArgs.ParamHolder, false, invokeArgs.InvokeTimeout, pipelineArgs.Serializer, pipelineArgs.Deserializer))
            {
                pipelineArgs.EvalParam = objAccessor.ReadObject(true);
            }

            EvalPipeline pipeline = PipelineFactory.CreateEvalPipeline(pipelineArgs, invokeArgs);
            pipeline.WorkCompleted += InvokeWithoutMergeWorkCompleted;
            pipeline.Enqueue(invokeArgs);

            UpdateQueueMap(invokeArgs, pipeline);
        }

        private void InvokeWithoutMergeWorkCompleted(Pipeline pl, object callbackState)
        {
            EvalPipeline pipeline = (EvalPipeline)pl;
            MethodInvocationArgs invokeArgs = (MethodInvocationArgs)callbackState;

            lock (_contextToPipelineMap)
            {
                _contextToPipelineMap.Remove(invokeArgs.CallbackContext);
            }

            uint numCompletedKeys = pipeline.CompletedCount;
            IReadOnlyList<Exception> failures = pipeline.Failures;
            uint numFailedKeys = (uint)(failures == null ? (invokeArgs.KeyCount - numCompletedKeys) : failures.Count);

            try
            {
                if (pipeline.IsCanceled)
                {
                    Log("({0}): request canceled: {1}", invokeArgs.CallbackContext, pipeline.CancelReason);
                    UpdateExceptionList(invokeArgs.ExceptionListKey, invokeArgs.InvokeTimeout, new Exception[] { pipeline.CancelReason }, invokeArgs.AppId, ref numFailedKeys);
                    // Set after UpdateExceptionList, so this count replaces whatever that call
                    // wrote through the ref argument.
                    numFailedKeys = (uint)invokeArgs.KeyCount - numCompletedKeys;
                }
                else if (failures != null && failures.Count > 0)
                {
                    Log("({0}): request failed: {1}", invokeArgs.CallbackContext, failures[0]);
                    UpdateExceptionList(invokeArgs.ExceptionListKey, invokeArgs.InvokeTimeout, failures, invokeArgs.AppId, ref numFailedKeys);
                }
            }
            finally
            {
                pipeline.Dispose();
                MethodInvocationCallbackHelper.SignalCallbackComplete(invokeArgs, numCompletedKeys, numFailedKeys);
            }
        }

        private void UpdateQueueMap(MethodInvocationArgs invokeArgs, InvokePipeline pipeline)
        {
            lock (_contextToPipelineMap)
            {
                // A mapping already present here is a placeholder left by a waiting
                // InvokeWithMoreKeys call, which PulseAll wakes.
                bool hadMapping = _contextToPipelineMap.ContainsKey(invokeArgs.CallbackContext);
                _contextToPipelineMap[invokeArgs.CallbackContext] = pipeline;

                if (hadMapping)
                {
                    Monitor.PulseAll(_contextToPipelineMap);
                }
            }
        }

        internal void InvokeWithMoreKeys(MethodInvocationArgs invokeArgs)
        {
            InvokePipeline pipeline;
            StateServerException cancelEx = invokeArgs.CancelReason;

            lock (_contextToPipelineMap)
            {
                // Missing or placeholder entry: store a placeholder and wait for UpdateQueueMap to
                // register the pipeline.
                if (!_contextToPipelineMap.TryGetValue(invokeArgs.CallbackContext, out pipeline) || pipeline == null)
                {
                    _contextToPipelineMap[invokeArgs.CallbackContext] = null; // Prevent messages from queueing up unnecessarily                    
                    // PulseAll wakes waiters for every context, so while this context's entry is
                    // still the placeholder the waiter waits again.
                    while (pipeline == null && _contextToPipelineMap.ContainsKey(invokeArgs.CallbackContext))
                    {
                        // Wait releases the lock while blocked and reacquires it before returning;
                        // false means the timeout elapsed.
                        if (Monitor.Wait(_contextToPipelineMap, invokeArgs.InvokeTimeout == NamedCache.InfiniteInvokeTimeout ? InfiniteTimeSpan : invokeArgs.InvokeTimeout))
                        {
                            _contextToPipelineMap.TryGetValue(invokeArgs.CallbackContext, out pipeline);
                        }
                        else
                        {
                            cancelEx = new TimeoutException();
                            break;
                        }
                    }
                }
            }

            // Still null after a timeout or after the completion handler removed the entry, so
            // this batch is dropped.
            if (pipeline == null)
            {
                return;
            }

            // A cancel reason carried by the batch cancels the whole pipeline instead of enqueuing
            // more keys.
            if (cancelEx != null)
            {
                pipeline.Cancel(cancelEx);
            }
            else
            {
                pipeline.Enqueue(invokeArgs);
            }
        }
    }
}
