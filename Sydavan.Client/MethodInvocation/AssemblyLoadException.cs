/*
 * A serializable StateServerException subtype whose constructors pass a fixed operation and error
 * code, a null third argument, and an optional message and inner exception to the base class.
 */
using System;
using System.Runtime.Serialization;

namespace Sydavan.Client.MethodInvocation
{
  [Serializable]
  public class AssemblyLoadException : StateServerException
  {
    /// <summary>
    /// Every constructor reports operation "invoke" with error code -115.
    /// </summary>
    public AssemblyLoadException()
      : base("invoke", -115, null)
    {
    }

    public AssemblyLoadException(string message)
      : base("invoke", -115, null, message)
    {
    }

    public AssemblyLoadException(string message, Exception inner)
      : base("invoke", -115, null, message, inner)
    {
    }

    /// <summary>
    /// Restores the exception from serialized data by leaving all work to the base class.
    /// </summary>
    protected AssemblyLoadException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
    }
  }
}
