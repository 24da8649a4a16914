using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Security.Permissions;

namespace Sydavan.Client
{
	/// <summary>
	/// The MethodInvocationException represents an aggregate exception for
	/// cases in which a method was applied to a number of different objects
	/// in parallel, and at least one of them threw a .Net exception that needs
	/// to be communicated back to the caller.
	/// </summary>
    [Serializable]
	public class MethodInvocationException : StateServerException
	{
        /// <summary>
        /// The constructors all pass the same "invoke" operation name and -115 code to the base
        /// exception.
        /// </summary>
        public const string AllExceptionsKey = "MethodInvocationExceptions";
        internal MethodInvocationException()
            : base ("invoke", -115, null)
		{
        }

		internal MethodInvocationException(string message)
            : base("invoke", -115, null, message)
		{
        }

		internal MethodInvocationException(string message, Exception inner)
            : base("invoke", -115, null, message, inner)
		{
        }

        /// <summary>
        /// The serialization constructor lets the exception be rebuilt when it crosses a
        /// serialization boundary.
        /// </summary>
        protected MethodInvocationException(
            SerializationInfo info,
            StreamingContext context)
            : base(info,context)
		{
        }
	}
}
