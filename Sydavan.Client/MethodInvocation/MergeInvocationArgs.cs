namespace Sydavan.Client.MethodInvocation
{
    /// <summary>
    /// Asks a worker to merge the result at ResultKey2 into the one at ResultKey1.
    /// </summary>
    internal class MergeInvocationArgs : InvocationArgs
    {
        public int MergeMethodIndex { get; internal set; }
        public StateServerKey ResultKey1 { get; internal set; }
        public StateServerKey ResultKey2 { get; internal set; }
    }
}
