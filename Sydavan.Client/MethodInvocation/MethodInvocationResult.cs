using System;
using System.IO;

namespace Sydavan.Client.MethodInvocation
{
    /// <summary>
    /// What the grid answers to an invocation: how many targets succeeded and failed, where the
    /// merged result and the exception list are stored, and the result of a single-object
    /// invoke. Disposing deletes the stored result and exception list.
    /// </summary>
    internal class MethodInvocationResult : IDisposable
    {
        internal MethodInvocationResult(uint successCount, uint failureCount, StateServerKey resultKey, StateServerKey exceptionsListKey, Stream streamedResult)
        {
            SuccessCount = successCount;
            FailureCount = failureCount;
            ResultKey = resultKey;
            ExceptionsListKey = exceptionsListKey;
            StreamedResult = streamedResult;
        }

        public uint SuccessCount { get; private set; }
        public uint FailureCount { get; private set; }
        public StateServerKey ResultKey { get; private set; }
        public StateServerKey ExceptionsListKey { get; private set; }
        public Stream StreamedResult { get; private set; }

        public void Dispose()
        {
            foreach (StateServerKey key in new[] { ResultKey, ExceptionsListKey })
            {
                if (!key.IsNullKey)
                {
                    new DataAccessor(key).Delete(DeleteOptions.AllowMissingObject | DeleteOptions.ForceDelete);
                }
            }
        }
    }
}
