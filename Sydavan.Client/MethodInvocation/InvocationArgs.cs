using System;

namespace Sydavan.Client.MethodInvocation
{
    /// <summary>
    /// What every callback of one invocation shares: the app id, the callback context that
    /// names the invocation, the exception list it records failures in, and its timeout.
    /// </summary>
    internal class InvocationArgs
    {
        public uint AppId { get; internal set; }
        public uint CallbackContext { get; internal set; }
        public StateServerKey ExceptionListKey { get; internal set; }
        public TimeSpan InvokeTimeout { get; internal set; }
    }
}
