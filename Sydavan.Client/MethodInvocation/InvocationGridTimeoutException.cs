/*
 * A serializable StateServerException subtype whose error code comes from TimeoutException.Code
 * rather than a literal; its three normal constructors are internal, so only code in this assembly
 * can raise it.
 */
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
      : base("invoke", TimeoutException.Code, null)
    {
    }

    internal InvocationGridTimeoutException(string message)
      : base("invoke", TimeoutException.Code, null, message)
    {
    }

    internal InvocationGridTimeoutException(string message, Exception inner)
      : base("invoke", TimeoutException.Code, null, message, inner)
    {
    }

    /// <summary>
    /// The serialization constructor is protected rather than internal, so derived types can still
    /// deserialize through it.
    /// </summary>
    protected InvocationGridTimeoutException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
    }
  }
}
