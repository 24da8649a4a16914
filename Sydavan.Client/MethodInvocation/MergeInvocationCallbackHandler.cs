/*
 * The signature of the handlers that the grid's merge requests are raised to.
 */
namespace Sydavan.Client.MethodInvocation
{
    internal delegate void MergeInvocationCallbackHandler(MergeInvocationArgs mergeArgs);
}
