/*
 * The signature of the handlers for the grid's invoke, more-keys, single-object and event
 * callbacks.
 */
namespace Sydavan.Client.MethodInvocation
{
    internal delegate void MethodInvocationCallbackHandler(MethodInvocationArgs invokeArgs);
}
