/*
 * Callback signature receiving the work queue whose work has completed.
 */
namespace Sydavan.Client.MethodInvocation.WorkQueues
{
    internal delegate void WorkCompletedHandler(WorkQueue queue);
}
