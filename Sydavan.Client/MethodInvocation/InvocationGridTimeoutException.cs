using System;
using System.Runtime.Serialization;

namespace Sydavan.Client.MethodInvocation
{
  [Serializable]
  public class InvocationGridTimeoutException : StateServerException
  {
    /// <summary>
    /// Every constructor reports operation "invoke" with error code -118.
    /// </summary>
    internal InvocationGridTimeoutException()
      : base("invoke", -118, null)
    {
    }

    internal InvocationGridTimeoutException(string message)
      : base("invoke", -118, null, message)
    {
    }

    internal InvocationGridTimeoutException(string message, Exception inner)
      : base("invoke", -118, null, message, inner)
    {
    }

    protected InvocationGridTimeoutException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
    }
  }
}
