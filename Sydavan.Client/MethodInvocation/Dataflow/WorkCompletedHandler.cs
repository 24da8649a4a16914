/*
 * Callback signature receiving the pipeline whose work completed plus caller-supplied state.
 */
namespace Sydavan.Client.MethodInvocation.Dataflow
{
    internal delegate void WorkCompletedHandler(Pipeline pipeline, object callbackState);
}
