using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Sydavan.Client.MethodInvocation
{
    /// <summary>
    /// Where the grid delivers invocations to this process's worker: the grid raises the events,
    /// the worker's handlers run the caller's delegates, and each handler reports with
    /// SignalCallbackComplete how many targets it completed and how many failed.
    /// </summary>
    internal static class MethodInvocationCallbackHelper
    {
        private static readonly Dictionary<uint, CallbackCounts> _counts = new Dictionary<uint, CallbackCounts>();
        private static int _lastCallbackContext;

        /// <summary>
        /// The key of the shared list of delegates that invocations name by index.
        /// </summary>
        internal static readonly StateServerKey MethodListKey = InvocationGridKeyHelper.GetMethodListKey();

        internal static event MethodInvocationCallbackHandler InvokeMethod;
        internal static event MethodInvocationCallbackHandler InvokeMethodMoreKeys;
        internal static event MethodInvocationCallbackHandler SingleObjectInvoke;
        internal static event MethodInvocationCallbackHandler EventPosted;
        internal static event MergeInvocationCallbackHandler InvokeMerge;

        internal static void Log(string message)
        {
            Trace.WriteLine(message, "Sydavan.MethodInvocation");
        }

        /// <summary>
        /// A callback context no invocation of this process has used.
        /// </summary>
        internal static uint NewCallbackContext()
        {
            uint context = (uint)Interlocked.Increment(ref _lastCallbackContext);
            lock (_counts)
            {
                _counts[context] = new CallbackCounts();
            }
            return context;
        }

        internal static void RaiseInvokeMethod(MethodInvocationArgs args)
        {
            Raise(InvokeMethod, args);
        }

        internal static void RaiseInvokeMethodMoreKeys(MethodInvocationArgs args)
        {
            Raise(InvokeMethodMoreKeys, args);
        }

        internal static void RaiseSingleObjectInvoke(MethodInvocationArgs args)
        {
            Raise(SingleObjectInvoke, args);
        }

        internal static void RaiseEventPosted(MethodInvocationArgs args)
        {
            Raise(EventPosted, args);
        }

        internal static void RaiseInvokeMerge(MergeInvocationArgs args)
        {
            MergeInvocationCallbackHandler handler = InvokeMerge;
            if (handler != null)
            {
                handler(args);
            }
        }

        /// <summary>
        /// A worker's report on its part of an invocation.
        /// </summary>
        internal static void SignalCallbackComplete(InvocationArgs args, uint completed, uint failed)
        {
            lock (_counts)
            {
                CallbackCounts counts;
                if (_counts.TryGetValue(args.CallbackContext, out counts))
                {
                    counts.Completed += completed;
                    counts.Failed += failed;
                    counts.Signals++;
                    Monitor.PulseAll(_counts);
                }
            }
        }

        /// <summary>
        /// Waits until the worker of a callback context has reported or the timeout (zero for
        /// none) passes, then forgets the context. False on timeout.
        /// </summary>
        internal static bool WaitForCompletion(uint callbackContext, TimeSpan timeout, out uint completed, out uint failed)
        {
            DateTime deadline = timeout == TimeSpan.Zero ? DateTime.MaxValue : DateTime.UtcNow + timeout;
            lock (_counts)
            {
                CallbackCounts counts = _counts[callbackContext];
                try
                {
                    while (counts.Signals == 0)
                    {
                        TimeSpan left = deadline == DateTime.MaxValue ? TimeSpan.FromSeconds(1) : deadline - DateTime.UtcNow;
                        if (left <= TimeSpan.Zero)
                        {
                            break;
                        }
                        Monitor.Wait(_counts, left);
                    }
                    completed = counts.Completed;
                    failed = counts.Failed;
                    return counts.Signals > 0;
                }
                finally
                {
                    _counts.Remove(callbackContext);
                }
            }
        }

        private static void Raise(MethodInvocationCallbackHandler handler, MethodInvocationArgs args)
        {
            if (handler != null)
            {
                handler(args);
            }
        }

        private class CallbackCounts
        {
            public uint Completed;
            public uint Failed;
            public int Signals;
        }
    }
}
